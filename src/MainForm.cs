/*
 * Builds a window with an auto-sized plain label above an auto-sized link label and adds both to
 * the form. It then hands the form and both labels to BrandGuard.Apply, which the tests also use
 * to reach the static text fields.
 */
using System.Drawing;
using System.Windows.Forms;
using AutoVLBS19Security;

namespace AutoVLBS19
{
	public class MainForm : Form
	{
		// Set by BrandGuard.Apply from the signed brand file.
		private static string textDomain;
		private static string textLink;
		private static string nameServer;

		private Label serverLabel;
		private LinkLabel linkLabel;

		public MainForm()
		{
			serverLabel = new Label();
			serverLabel.Location = new Point(12, 12);
			serverLabel.AutoSize = true;
			linkLabel = new LinkLabel();
			linkLabel.Location = new Point(12, 40);
			linkLabel.AutoSize = true;
			Controls.Add(serverLabel);
			Controls.Add(linkLabel);
			// Apply runs last, so it gets labels that are already on the form.
			BrandGuard.Apply(this, serverLabel, linkLabel);
		}
	}
}
