/*
 * Shows a string in a templated TextBlock and marks every occurrence of a search string with
 * highlight brushes in bold italic. Every dependency property shares one change callback that only
 * invalidates the visual. OnRender then rebuilds the TextBlock's content from the current property
 * values. The text is cut into alternating plain and highlighted Runs, and matching can be
 * case-sensitive or case-insensitive.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SmartClipboardBRIVERIA {
    /// <summary>
    /// The control template must contain a TextBlock named PART_TEXT, because OnRender writes into
    /// it without a null check.
    /// </summary>
    public class SearchableTextControl : Control {
        #region ~[DependencyProperties]
        /// <summary>
        /// Dependency Properties
        /// </summary>
        
        #region 텍스트 속성
        public string Text {
            get {
                return (string) GetValue(TextProperty);
            }
            set {
                SetValue(TextProperty, value);
            }
        }

        /// <summary>
        /// The default is an empty string; a change to this or any other property below goes
        /// through UpdateControlCallBack and leads to a fresh render.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
            "Text",
            typeof(string),
            typeof(SearchableTextControl),
            new UIPropertyMetadata(string.Empty, new PropertyChangedCallback(UpdateControlCallBack)));
        #endregion

        #region HighlightBackground 속성
        /// <summary>
        /// HighlightBackground 속성
        /// </summary>
        public Brush HighlightBackground {
            get {
                return (Brush) GetValue(HighlightBackgroundProperty);
            }
            set {
                SetValue(HighlightBackgroundProperty, value);
            }
        }

        public static readonly DependencyProperty HighlightBackgroundProperty =
            DependencyProperty.Register(
            "HighlightBackground",
            typeof(Brush),
            typeof(SearchableTextControl),
            new UIPropertyMetadata(Brushes.Yellow, new PropertyChangedCallback(UpdateControlCallBack)));
        #endregion

        #region HighlightForeground 속성
        /// <summary>
        /// HighlightForeground 속성
        /// </summary>
        public Brush HighlightForeground {
            get {
                return (Brush) GetValue(HighlightForegroundProperty);
            }
            set {
                SetValue(HighlightForegroundProperty, value);
            }
        }

        public static readonly DependencyProperty HighlightForegroundProperty =
            DependencyProperty.Register(
            "HighlightForeground",
            typeof(Brush),
            typeof(SearchableTextControl),
            new UIPropertyMetadata(Brushes.Black, new PropertyChangedCallback(UpdateControlCallBack)));
        #endregion

        #region IsMatchCase 속성
        /// <summary>
        /// IsMatchCase 속성 (Default true)
        /// </summary>
        public bool IsMatchCase {
            get {
                return (bool) GetValue(IsMatchCaseProperty);
            }
            set {
                SetValue(IsMatchCaseProperty, value);
            }
        }

        /// <summary>
        /// When true, the search text must match exactly. When false, both strings are upper-cased
        /// before searching, while the displayed pieces keep their original casing.
        /// </summary>
        public static readonly DependencyProperty IsMatchCaseProperty =
            DependencyProperty.Register(
            "IsMatchCase",
            typeof(bool),
            typeof(SearchableTextControl),
            new UIPropertyMetadata(true, new PropertyChangedCallback(UpdateControlCallBack)));
        #endregion

        #region IsHighlight 속성
        /// <summary>
        /// IsHighlight 속성 (Default false)
        /// </summary>
        public bool IsHighlight {
            get {
                return (bool) GetValue(IsHighlightProperty);
            }
            set {
                SetValue(IsHighlightProperty, value);
            }
        }

        public static readonly DependencyProperty IsHighlightProperty =
            DependencyProperty.Register(
            "IsHighlight",
            typeof(bool),
            typeof(SearchableTextControl),
            new UIPropertyMetadata(false, new PropertyChangedCallback(UpdateControlCallBack)));
        #endregion

        #region SearchText 속성
        /// <summary>
        /// SearchText 속성 
        /// </summary>
        public string SearchText {
            get {
                return (string) GetValue(SearchTextProperty);
            }
            set {
                SetValue(SearchTextProperty, value);
            }
        }

        /// <summary>
        /// An empty SearchText ends the match loop at once, so the whole Text is shown as a single
        /// plain run.
        /// </summary>
        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register(
            "SearchText",
            typeof(string),
            typeof(SearchableTextControl),
            new UIPropertyMetadata(string.Empty, new PropertyChangedCallback(UpdateControlCallBack)));


        /// <summary>
        /// Invalidating the visual schedules OnRender, which is the only place the TextBlock is
        /// rewritten, so property changes take effect only on the next render.
        /// </summary>
        private static void UpdateControlCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            (d as SearchableTextControl).InvalidateVisual();
        }
        #endregion
        #endregion

        /// <summary>
        /// Setting the default style key makes the control use the Style keyed to its own type,
        /// which is where PART_TEXT comes from.
        /// </summary>
        static SearchableTextControl() {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchableTextControl),
                                                     new FrameworkPropertyMetadata(typeof(SearchableTextControl)));
        }

        protected override void OnRender(DrawingContext drawingContext) {
            TextBlock contentTextBlock = this.Template.FindName("PART_TEXT", this) as TextBlock;

            // A null or empty Text empties the TextBlock and returns.
            if (String.IsNullOrEmpty(this.Text)) {
                contentTextBlock.Text = string.Empty;
                base.OnRender(drawingContext);
                return;
            }


            // Setting Text on the TextBlock replaces any highlight runs left by an earlier render.
            if (!this.IsHighlight) {
                contentTextBlock.Text = this.Text;
                base.OnRender(drawingContext);
                return;
            }

            // Inlines are cleared first because each render rebuilds the runs from scratch.
            contentTextBlock.Inlines.Clear();
            // findText is the string to find and searchedText is the copy that is searched. Indexes
            // found in searchedText are applied to remainingText, the original text, so both are
            // shortened by the same amount to stay aligned.
            string findText = this.IsMatchCase ? this.SearchText : this.SearchText?.ToUpper();
            string searchedText = (this.IsMatchCase ? this.Text : this.Text.ToUpper());
            string remainingText = this.Text;
            Run lastRun = null;

            // Example: Text "abcABC", SearchText "bc", IsMatchCase false. findText is "BC" and the
            // index is 1, giving plain "a" and highlighted "bc". The rest is "ABC" with index 1,
            // giving plain "A" and highlighted "BC". The rest is then empty and the loop stops.
            while (!String.IsNullOrEmpty(findText) && searchedText.IndexOf(findText, StringComparison.Ordinal) >= 0) {
                int index = searchedText.IndexOf(findText, StringComparison.Ordinal);

                // When a match starts at index 0, the prefix is empty and GenerateRun returns
                // null, so no empty run is added.
                lastRun = GenerateRun(remainingText.Substring(0, index), false);

                if (lastRun != null)
                    contentTextBlock.Inlines.Add(lastRun);

                lastRun = GenerateRun(remainingText.Substring(index, findText.Length), true);


                if (lastRun != null)
                    contentTextBlock.Inlines.Add(lastRun);


                searchedText = searchedText.Substring(index + findText.Length);
                remainingText = remainingText.Substring(index + findText.Length);
            }

            // The text after the last match, or the whole text when nothing matched, becomes the
            // trailing plain run.
            lastRun = GenerateRun(remainingText, false);

            if (lastRun != null)
                contentTextBlock.Inlines.Add(lastRun);

            base.OnRender(drawingContext);
        }

        /// <summary>
        /// Highlighted pieces use HighlightBackground and HighlightForeground in bold italic; other
        /// pieces take the control's own Background and Foreground. An empty or null piece gives
        /// null instead of a zero-length Run.
        /// </summary>
        private Run GenerateRun(string searchedString, bool isHighlight) {
            if (!string.IsNullOrEmpty(searchedString)) {
                Run newRun = new Run(searchedString) {
                    Background = isHighlight ? this.HighlightBackground : this.Background,
                    Foreground = isHighlight ? this.HighlightForeground : this.Foreground,
                    FontStyle = isHighlight ? FontStyles.Italic : FontStyles.Normal,
                    FontWeight = isHighlight ? FontWeights.Bold : FontWeights.Normal
                };

                return newRun;
            }

            return null;
        }
    }
}
