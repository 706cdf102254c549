/*
 * Appends formatted text to the last paragraph of a WPF RichTextBox. Each method marshals its work
 * onto the box's UI thread with Dispatcher.Invoke, which waits until the work is done, so callers
 * may run on background threads. Text is split into lines first; each non-empty line gets a prefix
 * and a colour, and every line ends with a LineBreak. Nothing is written if the document's last
 * block is not a Paragraph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;

namespace DiagnosticTool
{
    public class Logger
    {
        readonly System.Windows.Controls.RichTextBox _richTextBox;
        

        public Logger(System.Windows.Controls.RichTextBox richTextBox)
        {
            _richTextBox = richTextBox;
        }

        public void AddSection(string text)
        {
            // AddSection does not split its text, so any newline in a heading stays inside one
            // Run.
            _richTextBox.Dispatcher.Invoke(new Action(()=>
                {
                    // LastBlock is null for an empty document, and the "as" cast also gives null
                    // when the last block is not a Paragraph.
                    var paragraph = _richTextBox.Document.Blocks.LastBlock as Paragraph;
                    if (paragraph == null)
                    {
                        return;
                    }
                    // A break before the heading and two after it separate the section from the
                    // lines around it.
                    paragraph.Inlines.Add(new LineBreak());
                    paragraph.Inlines.Add(new Run("--> " + text) { Foreground = Brushes.Blue, FontSize = 16, FontWeight=FontWeight.FromOpenTypeWeight(600) });
                    paragraph.Inlines.Add(new LineBreak());
                    paragraph.Inlines.Add(new LineBreak());
                }));
        }

        

        public void AddWarning(string text)
        {
            // The text is split outside the dispatcher call, so only the document edits run on the
            // UI thread.
            var lines = SplitTextToLines(text);
            _richTextBox.Dispatcher.Invoke(new Action(()=>
                {
                    foreach (var line in lines)
                    {
                        var paragraph = _richTextBox.Document.Blocks.LastBlock as Paragraph;
                        if (paragraph == null)
                        {
                            // This return leaves the whole lambda, not just the current iteration,
                            // so the remaining lines are dropped.
                            return;
                        }
                        // Empty lines still get a LineBreak, so blank lines inside the text are
                        // kept.
                        if (line != string.Empty)
                        {
                            paragraph.Inlines.Add(new Run("(w) "+line) { Foreground = Brushes.DarkBlue, FontSize = 14 });
                        }
                        paragraph.Inlines.Add(new LineBreak());
                    }
                }));

        }
        public void AddError(string text)
        {
            var lines = SplitTextToLines(text);
            _richTextBox.Dispatcher.Invoke(new Action(()=>
                {
                    foreach (var line in lines)
                    {
                        var paragraph = _richTextBox.Document.Blocks.LastBlock as Paragraph;
                        if (paragraph == null)
                        {
                            return;
                        }
                        if (line != string.Empty)
                        {
                            paragraph.Inlines.Add(new Run("(e) " + line) { Foreground = Brushes.Red, FontSize = 14, FontWeight = FontWeight.FromOpenTypeWeight(600) });
                        }
                        paragraph.Inlines.Add(new LineBreak());
            
                    }
                }));
        }
        public void AddInfo(string text)
        {
            var lines = SplitTextToLines(text);
            _richTextBox.Dispatcher.Invoke(new Action(()=>
                {
                    foreach (var line in lines)
                    {
                        var paragraph = _richTextBox.Document.Blocks.LastBlock as Paragraph;
                        if (paragraph == null)
                        {
                            return;
                        }
                        if (line != string.Empty)
                        {
                            paragraph.Inlines.Add(new Run("(i) " + line) { Foreground = Brushes.DarkSlateGray, FontSize = 14 });
                        }
                        paragraph.Inlines.Add(new LineBreak());
                    }
                }));
        }

        /// <summary>
        /// One trailing newline does not add an extra empty line. For example, "a\r\nb\r\n" splits
        /// on Environment.NewLine into ["a","b",""] and is trimmed to ["a","b"], while "" gives an
        /// empty sequence, so nothing is logged.
        /// </summary>
        static IEnumerable<string> SplitTextToLines(string text)
        {
            var lines = text.Split(new string[] {Environment.NewLine}, StringSplitOptions.None);
            if (lines.Last() == string.Empty)
            {
               return lines.Take(lines.Length-1);
            }
            return lines;
        }
    }
}
