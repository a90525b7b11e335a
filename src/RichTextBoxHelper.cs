using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GmadExtractor
{
    /// <summary>
    /// Turns plain description text into a paragraph where URL-like parts become blue,
    /// double-clickable hyperlinks.
    /// </summary>
    internal class RichTextBoxHelper
    {
        internal static void SetRichTextBoxTextWithHyperlinks(RichTextBox richTextBox, String description)
        {
            // Add a space to the end of the description, so that any URLs at the end of the description are parsed correctly
            description = description + " ";

            // Clear the RichTextBox
            richTextBox.Document.Blocks.Clear();

            Paragraph par = new Paragraph();

            int currentDescriptionIndex = 0;
            int linkEndIndex = 0;

            // Because of the appended space, a separator is always found below, so the loop ends
            // only through the break.
            do
            {
                // Search for patterns we consider the beginning of an URL.
                int indexOfLinkStart = IndexOfFirstOccurance(description, currentDescriptionIndex, "http://", "https://", "www.");

                Inline currentInline = null;

                // Did we find a link at all?
                if (indexOfLinkStart < 0)
                {
                    // No link. Just print the rest of the description.
                    String content = description.Substring(currentDescriptionIndex);

                    if (content.Length > 0)
                    {
                        currentInline = new Run(content);

                        par.Inlines.Add(currentInline);
                    }

                    // Stop execution here, since we don't need to parse any other link
                    break;
                }

                // Read up earlier text in case the Match is not at the beginning of the description
                int lengthOfNonLinkText = indexOfLinkStart - currentDescriptionIndex;
                if (lengthOfNonLinkText < 0)
                {
                    lengthOfNonLinkText = description.Length;
                }

                String nonLinkContent = description.Substring(currentDescriptionIndex, lengthOfNonLinkText);

                if (nonLinkContent.Length > 0)
                {
                    par.Inlines.Add(new Run(nonLinkContent));
                }

                // Increment the index
                currentDescriptionIndex = indexOfLinkStart;

                // Search for an URL until one of these characters is hit
                String searchString = Environment.NewLine;
                // The link runs up to the next line break or the next space, whichever comes first.
                linkEndIndex = description.IndexOf(searchString, currentDescriptionIndex);
                int nextSpaceIndex = description.IndexOf(" ", currentDescriptionIndex);

                if (linkEndIndex < 0 || (nextSpaceIndex > -1 && nextSpaceIndex < linkEndIndex))
                {
                    searchString = " ";
                    linkEndIndex = nextSpaceIndex;
                }

                if (linkEndIndex < 0)
                {
                    // If we didn't find anything, use the description's length
                    linkEndIndex = description.Length - currentDescriptionIndex;
                }

                String linkContent = description.Substring(currentDescriptionIndex, linkEndIndex - currentDescriptionIndex) + searchString;

                Uri uri = null;

                // Use a try/catch statement since some URLs are weird, etc.
                Hyperlink hyperlink = null;

                try
                {
                    uri = new Uri(linkContent.Trim());

                    hyperlink = new Hyperlink(new Run(linkContent));

                    hyperlink.NavigateUri = uri;

                    // Capture double-clicks instead
                    hyperlink.MouseLeftButtonDown += (sender2, e2) =>
                        {
                            if (e2.ClickCount == 2)
                            {
                                // Process.Start hands the address to the shell, which opens it
                                // with the default handler.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(hyperlink.NavigateUri.ToString()));
                            }
                        };
                }
                catch (Exception )
                {
                    uri = null;
                    hyperlink = null;
                }

                if (hyperlink != null)
                {
                    currentInline = hyperlink;
                }
                else
                {
                    currentInline = new Run(linkContent);
                }

                // Color the link
                currentInline.Foreground = System.Windows.Media.Brushes.Blue;

                // Add inline to paragraph
                par.Inlines.Add(currentInline);

                // Increment the current index
                currentDescriptionIndex += linkContent.Length;

            } while (linkEndIndex > -1);

            // Add the paragraph to the RichTextBox
            richTextBox.Document.Blocks.Add(par);
        }

        private static int IndexOfFirstOccurance(string description, int start, params string[] patterns)
        {
            int index = int.MaxValue;

            bool foundAny = false;

            for (int i = 0; i < patterns.Length; i++)
            {
                int newIndex = description.IndexOf(patterns[i], start);

                if (newIndex > -1 && newIndex < index)
                {
                    index = newIndex;

                    foundAny = true;
                }
            }

            if (!foundAny)
            {
                return -1;
            }

            return index;
        }
    }
}
