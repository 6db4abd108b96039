// Stand-in for Internet Explorer's automation object (SHDocVw.InternetExplorer), a Windows host
// program that is not rebuilt here. It opens no window and makes no network call: Navigate2 only
// writes to standard output what it was handed.
using System;
using System.Text;

namespace SHDocVw
{
	public class InternetExplorer
	{
		public bool Visible { get; set; }

		public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			Console.WriteLine("Internet Explorer stand-in: Navigate2");
			Console.WriteLine("URL: " + URL);
			Console.WriteLine("Headers: " + Headers);
			if (PostData != null)
			{
				Console.WriteLine("PostData: " + Encoding.ASCII.GetString((byte[])PostData));
			}
		}
	}
}
