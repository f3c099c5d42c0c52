using PelleVik.PlagiatSearch.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace SearchStub
{
	/// <summary>
	/// Stands in for a search system, which can't be reached here. It serves a folder of HTML
	/// pages on 127.0.0.1:PAGESPORT, as another site would, and answers
	/// 127.0.0.1:SEARCHPORT/search?text=QUERY with a page of links to the pages that hold most of
	/// the query's words (none when no page does), plus one link to itself.
	///   SearchStub.exe SEARCHPORT PAGESPORT FOLDER
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			int searchPort = int.Parse(args[0]);
			int pagesPort = int.Parse(args[1]);
			Dictionary<string, HashSet<string>> pages = Directory.GetFiles(args[2], "*.htm*").ToDictionary(
				Path.GetFileName, f => new HashSet<string>(TextChecker.SplitWords(Utility.HtmlToText(File.ReadAllText(f))).Select(w => w.Word.ToLowerInvariant())));

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + searchPort + "/");
			listener.Prefixes.Add("http://127.0.0.1:" + pagesPort + "/");
			listener.Start();
			Console.WriteLine("ready");
			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				string name = ctx.Request.Url.AbsolutePath.TrimStart('/');
				byte[] body = null;
				if (ctx.Request.Url.Port == searchPort && name == "search")
				{
					HashSet<string> query = new HashSet<string>(TextChecker.SplitWords(ctx.Request.QueryString["text"] ?? "").Select(w => w.Word.ToLowerInvariant()));
					StringBuilder sb = new StringBuilder("<html><body><a href=\"/search?text=next\">Ещё</a>");
					foreach (var page in pages.Select(p => new { p.Key, Count = query.Count(p.Value.Contains) })
					                          .Where(p => p.Count * 2 > query.Count).OrderByDescending(p => p.Count))
					{
						sb.Append("<p><a href=\"http://127.0.0.1:" + pagesPort + "/" + page.Key + "\">" + page.Key + "</a></p>");
					}

					body = Encoding.UTF8.GetBytes(sb.Append("</body></html>").ToString());
				}
				else if (ctx.Request.Url.Port == pagesPort && pages.ContainsKey(name))
				{
					body = File.ReadAllBytes(Path.Combine(args[2], name));
				}

				ctx.Response.StatusCode = body == null ? 404 : 200;
				ctx.Response.ContentType = "text/html; charset=utf-8";
				body = body ?? Encoding.UTF8.GetBytes("Not found");
				ctx.Response.OutputStream.Write(body, 0, body.Length);
				ctx.Response.Close();
			}
		}
	}
}
