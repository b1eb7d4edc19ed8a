/*
 * Starts the app by running MainForm on an STA thread until that window closes.
 */
using System;
using System.Windows.Forms;

namespace AutoVLBS19
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
