using System.Diagnostics;

/// <summary>
/// What the newer SDK generates for a Windows Forms program, within net48's reach.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

namespace BD2ModDesktop
{
/// <summary>
/// Members that the program's files use and that neither net48, Mono nor Polyfill supply.
/// </summary>
internal static class FrameworkExtensions
{
    extension(Environment)
    {
        /// <summary>
        /// Milliseconds on the monotonic Stopwatch clock.
        /// </summary>
        internal static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Convert)
    {
        internal static string ToBase64String(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes.ToArray());
    }

    extension(TextBox box)
    {
        /// <summary>
        /// A grey hint over the box while it is empty: a child Label that hides while the box has
        /// text and passes a click on to the box.
        /// </summary>
        internal string PlaceholderText
        {
            set
            {
                var hint = box.Controls.OfType<Label>().FirstOrDefault();
                if (hint == null)
                {
                    hint = new() { Dock = DockStyle.Fill, AutoSize = false, ForeColor = SystemColors.GrayText, BackColor = SystemColors.Window, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
            }
        }
    }
}
}
