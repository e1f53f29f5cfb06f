using System;
using System.Drawing;
using System.Windows.Forms;

namespace SOSDatabaseMigration
{
    public static class RichTextBoxExtensions
    {
        //appends text in a colour and font size of its own, leaving the text after it in the box's own colour and font
        public static void AppendText(this RichTextBox box, string text, Color color, int size)
        {
            // The background workers call this from their threads, so the box is changed on its
            // own thread.
            if (box.InvokeRequired)
            {
                box.Invoke(new Action(() => box.AppendText(text, color, size)));
                return;
            }
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionColor = color;
            box.SelectionFont = new Font(box.Font.FontFamily, size, box.Font.Style);
            box.AppendText(text);
            box.SelectionColor = box.ForeColor;
            box.SelectionFont = box.Font;
        }
    }
}
