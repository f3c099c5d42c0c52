/*
 * Builds one worker request from the command line (parse a file, compare two images or describe
 * one image), sends it through RemoteExtProc with a timeout value of 60000, stops the worker and
 * prints the answer that fits the request's action. Exit code 0 means success, 1 an error in the
 * response, 2 unrecognised arguments.
 */
using PelleVik.PlagiatSearch.Core;
using PelleVik.PlagiatSearch.Remote;
using System;
using System.Drawing;
using System.IO;

namespace PlagiatSearchExtProcExample
{
	/// <summary>
	/// Does the main program's part with the worker: starts it through the core's server side,
	/// sends one request and prints the answer.
	///   parse FILE | compare IMG1 IMG2 | describe IMG
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			ExtProcRequestState req;
			if (args.Length == 2 && args[0] == "parse")
			{
				// The extension loses its dot and is matched to FileType ignoring case, so
				// "a.DOCX" looks up "DOCX"; an extension with no matching member makes Enum.Parse
				// throw.
				FileType type = (FileType)Enum.Parse(typeof(FileType), Path.GetExtension(args[1]).TrimStart('.'), true);
				req = new ExtProcRequestState(type, File.ReadAllBytes(args[1]), DateTime.Now);
			}
			else if (args.Length == 3 && args[0] == "compare")
			{
				// Both bitmaps are disposed when this block ends, before the request is sent.
				using (Bitmap img1 = new Bitmap(args[1]))
				using (Bitmap img2 = new Bitmap(args[2]))
				{
					req = new ExtProcRequestState(img1, img2, args[2], DateTime.Now);
				}
			}
			else if (args.Length == 2 && args[0] == "describe")
			{
				req = new ExtProcRequestState(Path.GetFullPath(args[1]), DateTime.Now);
			}
			else
			{
				Console.WriteLine("parse FILE | compare IMG1 IMG2 | describe IMG");
				return 2;
			}

			ExtProcResponseState resp = RemoteExtProc.DoRequest(0, req, 60000);
			// Stopping comes before the error check, so the worker is stopped on failure too.
			RemoteExtProc.Stop(0);
			if (resp.Error != null)
			{
				Console.WriteLine("Error: " + resp.Error.Message);
				return 1;
			}

			if (req.ExtProcAction == ExtProcAction.AsyncFileParse)
			{
				Console.WriteLine(resp.FileText);
			}
			else if (req.ExtProcAction == ExtProcAction.AsyncCompareSurfMatches)
			{
				Console.WriteLine("matches: " + resp.NumSurfMatches + ", same picture: " + resp.IsMatch);
			}
			else
			{
				Console.WriteLine(resp.ImgFormat + " " + resp.ImgWidth + "x" + resp.ImgHeight);
			}

			return 0;
		}
	}
}
