using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Lordalin
{
    /// <summary>
    /// TextBox.PlaceholderText as .NET Core WinForms has it, for net48: the text is kept per box
    /// and shown as the Win32 cue banner (EM_SETCUEBANNER) once the box has a handle. Where the
    /// native edit control is absent (Mono) the text is only kept.
    /// </summary>
    internal static class TextBoxPlaceholderExtensions
    {
        private const int EM_SETCUEBANNER = 0x1501;
        private static readonly ConditionalWeakTable<TextBox, string> Texts = new();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Texts.TryGetValue(box, out var t) ? t : "";
                set
                {
                    bool first = !Texts.TryGetValue(box, out _);
                    Texts.Remove(box);
                    Texts.Add(box, value ?? "");
                    if (box.IsHandleCreated) Apply(box);
                    else if (first) box.HandleCreated += (s, e) => Apply(box);
                }
            }
        }

        private static void Apply(TextBox box)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            try { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, box.PlaceholderText); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }
    }
}
