using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SpiroConnect.Properties;

namespace SpiroConnect
{
    /// <summary>
    /// The Help > About dialog: the logo, the product name, the version given by the caller and the
    /// copyright of the program that runs, with an OK button.
    /// </summary>
    public class AboutBox1 : Form
    {
        private readonly PictureBox logoPictureBox;
        private readonly Label labelProductName;
        private readonly Label labelVersion;
        private readonly Label labelCopyright;
        private readonly Button okButton;

        public AboutBox1(string version)
        {
            // The program's own assembly carries the product and copyright attributes; without one
            // (a host that is not the program), this assembly is used.
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(AboutBox1).Assembly;
            string productName = GetAttribute<AssemblyProductAttribute>(assembly)?.Product ?? assembly.GetName().Name;

            logoPictureBox = new PictureBox
            {
                Image = Resources.logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(12, 12),
                Size = new Size(120, 120)
            };
            labelProductName = new Label { Text = productName, Location = new Point(144, 12), AutoSize = true };
            labelVersion = new Label { Text = "Version " + version, Location = new Point(144, 40), AutoSize = true };
            labelCopyright = new Label
            {
                Text = GetAttribute<AssemblyCopyrightAttribute>(assembly)?.Copyright ?? string.Empty,
                Location = new Point(144, 68),
                AutoSize = true
            };
            okButton = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(284, 112),
                Size = new Size(75, 23)
            };

            Text = "About " + productName;
            ClientSize = new Size(371, 147);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AcceptButton = okButton;
            CancelButton = okButton;
            Controls.AddRange(new Control[] { logoPictureBox, labelProductName, labelVersion, labelCopyright, okButton });
        }

        private static T GetAttribute<T>(Assembly assembly) where T : Attribute
        {
            return (T)Attribute.GetCustomAttribute(assembly, typeof(T));
        }
    }
}
