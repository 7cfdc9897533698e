// Stand-in for the DirectShow graph helper of the player (a host component this project does not contain):
// it reads a WAV file with NAudio instead of running a DirectShow graph, and hands on the waveform levels.
using System;
using NAudio.Wave;
using NCommon;

namespace NDxShHelper
{
  public delegate void GraphCallBack(TError aError, short aId, short[] aData, CAnnotationGraphInfo aGraphInfo,
                                     CAnnotationGraphInfo aGraphPart, ref bool bCancelGraph);

  public class CDxShHelper
  {
    private const Int32 LEVELS_PER_PART = 100;
    private const short SILENCE_LEVEL   = 328;    // 1% of full scale

    private CAnnotationGraphInfo iGraphInfo;
    private String               iFilename;
    private Int32                iId;
    private GraphCallBack        iCallBack;
    private double               iSilenceMs;

    public CDxShHelper(CAnnotationGraphInfo aGraphInfo, String aFilename, Int32 aId, GraphCallBack aCallBack)
    {
      iGraphInfo = aGraphInfo;
      iFilename  = aFilename;
      iId        = aId;
      iCallBack  = aCallBack;
    }

    public void SetSilenceinMs(double aSilenceMs)
    {
      iSilenceMs = aSilenceMs;
    }

    /// <summary>
    /// One level per 100 ms from iSeekPos for iPeriod ms: the peak absolute sample, scaled to 0..32767
    /// </summary>
    public void ThreadGraph()
    {
      bool    cancel = false;
      short[] levels;
      try
      {
        levels = ReadLevels();
      }
      catch (Exception)
      {
        iCallBack(TError.ERR_GRAPH_MEDIA_EVENT, (short)iId, null, iGraphInfo, null, ref cancel);
        return;
      }

      SilenceQuietRuns(levels);
      for (Int32 start = 0; (start < levels.Length) && !cancel; start += LEVELS_PER_PART)
      {
        short[] part = new short[Math.Min(LEVELS_PER_PART, levels.Length - start)];
        Array.Copy(levels, start, part, 0, part.Length);
        CAnnotationGraphInfo graphPart = new CAnnotationGraphInfo(iId, iGraphInfo.iSeekPos + start * 100L, part.Length * 100L);
        iCallBack(TError.ERR_NONE, (short)iId, part, iGraphInfo, graphPart, ref cancel);
      }
    }

    private short[] ReadLevels()
    {
      short[] result = new short[Math.Max(0, (iGraphInfo.iPeriod + 99) / 100)];
      using (WaveFileReader reader = new WaveFileReader(iFilename))
      {
        reader.CurrentTime = TimeSpan.FromMilliseconds(iGraphInfo.iSeekPos);
        ISampleProvider samples = reader.ToSampleProvider();
        float[] buffer = new float[reader.WaveFormat.SampleRate / 10 * reader.WaveFormat.Channels];
        for (Int32 level = 0; level < result.Length; level++)
        {
          Int32 filled = 0;
          Int32 read = 1;
          while ((filled < buffer.Length) && (read > 0))
          {
            read = samples.Read(buffer, filled, buffer.Length - filled);
            filled += read;
          }
          float peak = 0;
          for (Int32 i = 0; i < filled; i++)
          {
            peak = Math.Max(peak, Math.Abs(buffer[i]));
          }
          result[level] = (short)Math.Min(Int16.MaxValue, peak * Int16.MaxValue);
        }
      }
      return result;
    }

    private void SilenceQuietRuns(short[] aLevels)
    {
      Int32 runStart = 0;
      for (Int32 i = 0; i <= aLevels.Length; i++)
      {
        if ((i < aLevels.Length) && (aLevels[i] < SILENCE_LEVEL))
        {
          continue;
        }
        if ((iSilenceMs > 0) && ((i - runStart) * 100d >= iSilenceMs))
        {
          Array.Clear(aLevels, runStart, i - runStart);
        }
        runStart = i + 1;
      }
    }
  }
}
