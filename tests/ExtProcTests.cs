/*
 * Drives the external worker through RemoteExtProc with real requests: document parsing for each
 * supported file type, an error for an unknown type, picture comparison and image file
 * description. All tests but the last share worker 0, which the class fixture stops after the
 * class has run. The last test uses worker 1, so sending Exit there cannot end the worker the
 * other tests rely on.
 */
using PelleVik.PlagiatSearch.Core;
using PelleVik.PlagiatSearch.Remote;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace PelleVik.PlagiatSearch.Tests
{
	public sealed class WorkerFixture : IDisposable
	{
		public void Dispose()
		{
			RemoteExtProc.Stop(0);
		}
	}

	/// <summary>
	/// Each request goes to the real worker process, started by the core's server side.
	/// </summary>
	public class ExtProcTests : IClassFixture<WorkerFixture>
	{
		private static ExtProcResponseState Ask(ExtProcRequestState req)
		{
			return RemoteExtProc.DoRequest(0, req, 60000);
		}

		[Theory]
		[InlineData("sample.doc", FileType.Doc)]
		[InlineData("sample.docx", FileType.Docx)]
		[InlineData("sample.pdf", FileType.Pdf)]
		[InlineData("sample.odt", FileType.Odt)]
		[InlineData("sample.rtf", FileType.Rtf)]
		public void ParsesDocumentToPlainText(string file, FileType type)
		{
			byte[] data = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", file));
			ExtProcResponseState resp = Ask(new ExtProcRequestState(type, data, DateTime.Now));

			Assert.Null(resp.Error);
			// Dropping carriage returns first makes the split work whether the parser ends lines
			// with CRLF or with LF.
			string[] lines = resp.FileText.Replace("\r", "").Split('\n');
			Assert.Equal("Первая строка документа о проверке текстов.", lines[0].Trim());
			Assert.Equal("Вторая строка: plagiarism search works.", lines[lines.Length - 1].Trim());
		}

		[Fact]
		public void UnsupportedTypeAnswersError()
		{
			ExtProcResponseState resp = Ask(new ExtProcRequestState((FileType)99, new byte[1], DateTime.Now));

			Assert.NotNull(resp.Error);
			// An error answer still carries an empty string as its text, not null.
			Assert.Equal("", resp.FileText);
		}

		private static Bitmap Picture(int width, int height, bool other)
		{
			Bitmap img = new Bitmap(width, height);
			using (Graphics g = Graphics.FromImage(img))
			{
				g.Clear(Color.White);
				// Shapes are placed on a 100 by 100 grid and scaled to the bitmap, so the same
				// picture can be drawn at any size; for 200 by 160, sx is 2 and sy is 1.6.
				float sx = width / 100f, sy = height / 100f;
				if (other)
				{
					g.FillRectangle(Brushes.DarkBlue, 0, 50 * sy, 100 * sx, 50 * sy);
					g.FillEllipse(Brushes.Orange, 60 * sx, 5 * sy, 35 * sx, 35 * sy);
				}
				else
				{
					g.FillEllipse(Brushes.Red, 10 * sx, 10 * sy, 40 * sx, 40 * sy);
					g.FillRectangle(Brushes.Green, 55 * sx, 40 * sy, 40 * sx, 55 * sy);
					g.FillPolygon(Brushes.Black, new[] { new PointF(5 * sx, 95 * sy), new PointF(45 * sx, 60 * sy), new PointF(45 * sx, 95 * sy) });
				}
			}

			return img;
		}

		[Fact]
		public void ComparesPictures()
		{
			using (Bitmap img = Picture(200, 160, false))
			using (Bitmap resized = Picture(90, 72, false))
			using (Bitmap other = Picture(200, 160, true))
			{
				ExtProcResponseState same = Ask(new ExtProcRequestState(img, resized, "resized.png", DateTime.Now));
				ExtProcResponseState diff = Ask(new ExtProcRequestState(img, other, "other.png", DateTime.Now));

				Assert.True(same.IsMatch);
				Assert.False(diff.IsMatch);
				// Beyond the yes or no answer, the resized copy must yield more SURF matches than
				// the different picture does.
				Assert.True(same.NumSurfMatches > diff.NumSurfMatches);
			}
		}

		[Fact]
		public void DescribesImageFiles()
		{
			string dir = TestUtil.NewTempDir();
			using (Bitmap png = Picture(40, 30, false))
			using (Bitmap jpeg = Picture(50, 20, true))
			{
				png.Save(Path.Combine(dir, "a.png"), ImageFormat.Png);
				jpeg.Save(Path.Combine(dir, "b.jpg"), ImageFormat.Jpeg);
			}

			ExtProcResponseState a = Ask(new ExtProcRequestState(Path.Combine(dir, "a.png"), DateTime.Now));
			ExtProcResponseState b = Ask(new ExtProcRequestState(Path.Combine(dir, "b.jpg"), DateTime.Now));

			// Format, width and height must match what was saved: PNG at 40 by 30 and JPEG at 50
			// by 20.
			Assert.Equal(new object[] { ImageFinderFormat.Png, 40, 30 }, new object[] { a.ImgFormat, a.ImgWidth, a.ImgHeight });
			Assert.Equal(new object[] { ImageFinderFormat.Jpeg, 50, 20 }, new object[] { b.ImgFormat, b.ImgWidth, b.ImgHeight });
		}

		[Fact]
		public void ExitEndsWorker()
		{
			// A missing picture answers an error, and the worker goes on until Exit.
			Assert.NotNull(RemoteExtProc.DoRequest(1, new ExtProcRequestState(Path.Combine(TestUtil.BinDir, "none.png"), DateTime.Now), 60000).Error);
			Stopwatch sw = Stopwatch.StartNew();
			ExtProcResponseState resp = RemoteExtProc.DoRequest(1, new ExtProcRequestState(ExtProcAction.Exit, DateTime.Now), 20000);
			RemoteExtProc.Stop(1);

			Assert.IsNotType<TimeoutException>(resp.Error);
			// The Exit answer must not be a timeout, and it must arrive well before the 20000 ms
			// limit given to the request.
			Assert.True(sw.ElapsedMilliseconds < 20000);
		}
	}
}
