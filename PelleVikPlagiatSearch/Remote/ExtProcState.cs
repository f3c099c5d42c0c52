using PelleVik.PlagiatSearch.Core;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace PelleVik.PlagiatSearch.Remote
{
  /// <summary>
  /// What the worker process is asked to do.
  /// </summary>
  public enum ExtProcAction
  {
    Exit,
    StopModule,
    AsyncFileParse,
    AsyncCompareSurfMatches,
    AsyncImgFinderPreprocess
  }

  /// <summary>
  /// A request handed to the worker process. Every request gets its own Id; TabNum is the slot
  /// chosen by the caller, and a newer request for the same slot replaces an older one.
  /// </summary>
  [Serializable]
  public class ExtProcRequestState
  {
    private static int _LastId;

    public int Id;
    public int TabNum;
    public ExtProcAction ExtProcAction;
    public DateTime StartTime;
    public FileType FileType;
    public byte[] FileData;
    public byte[] Img1;
    public byte[] Img2;
    public string Img2Url;
    public string ImgPath;

    public ExtProcRequestState(ExtProcAction extProcAction, DateTime startTime)
    {
      Id = Interlocked.Increment(ref _LastId);
      ExtProcAction = extProcAction;
      StartTime = startTime;
    }

    public ExtProcRequestState(FileType fileType, byte[] fileData, DateTime startTime)
      : this(ExtProcAction.AsyncFileParse, startTime)
    {
      FileType = fileType;
      FileData = fileData;
    }

    /// <summary>
    /// The pictures travel as PNG bytes; a null picture stays null.
    /// </summary>
    public ExtProcRequestState(Bitmap img1, Bitmap img2, string img2Url, DateTime startTime)
      : this(ExtProcAction.AsyncCompareSurfMatches, startTime)
    {
      Img1 = _BitmapToBytes(img1);
      Img2 = _BitmapToBytes(img2);
      Img2Url = img2Url;
    }

    public ExtProcRequestState(string imgPath, DateTime startTime)
      : this(ExtProcAction.AsyncImgFinderPreprocess, startTime)
    {
      ImgPath = imgPath;
    }

    private static byte[] _BitmapToBytes(Bitmap img)
    {
      if (img == null)
      {
        return null;
      }

      using (MemoryStream ms = new MemoryStream())
      {
        img.Save(ms, ImageFormat.Png);
        return ms.ToArray();
      }
    }
  }

  /// <summary>
  /// The worker's answer to one request, tied to it by TabNum and RequestId. Error is set when the
  /// request failed.
  /// </summary>
  [Serializable]
  public class ExtProcResponseState
  {
    public int TabNum;
    public int RequestId;
    public DateTime FinishTime;
    public Exception Error;
    public string FileText;
    public int NumSurfMatches;
    public bool IsMatch;
    public ImageFinderFormat ImgFormat;
    public int ImgWidth;
    public int ImgHeight;

    private ExtProcResponseState(DateTime finishTime, Exception error, int tabNum, int requestId)
    {
      FinishTime = finishTime;
      Error = error;
      TabNum = tabNum;
      RequestId = requestId;
    }

    public ExtProcResponseState(string fileText, DateTime finishTime, Exception error, int tabNum, int requestId)
      : this(finishTime, error, tabNum, requestId)
    {
      FileText = fileText;
    }

    public ExtProcResponseState(int numSurfMatches, bool isMatch, DateTime finishTime, Exception error, int tabNum, int requestId)
      : this(finishTime, error, tabNum, requestId)
    {
      NumSurfMatches = numSurfMatches;
      IsMatch = isMatch;
    }

    public ExtProcResponseState(ImageFinderFormat imgFormat, int imgWidth, int imgHeight, DateTime finishTime, Exception error, int tabNum, int requestId)
      : this(finishTime, error, tabNum, requestId)
    {
      ImgFormat = imgFormat;
      ImgWidth = imgWidth;
      ImgHeight = imgHeight;
    }
  }
}
