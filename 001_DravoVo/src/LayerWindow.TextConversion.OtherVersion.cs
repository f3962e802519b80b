/*
 * Turns the handwriting in the current crop selection into a text note. The first cropped child's
 * strokes are cloned, normalized, turned into Windows ink strokes marked as writing, and analyzed.
 * The recognized words are joined into text, with a line break where a word starts below the
 * previous one. The text is saved as UTF-8 in a new page element centred on the cropped content
 * and coloured like the first stroke, and that element is then selected. Any exception ends the
 * conversion silently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Markup;
using Newtonsoft.Json;
using DravoVo.Utils;
using Windows.UI.Input.Inking;
using Windows.UI.Input.Inking.Analysis;
using DrawingAttributes = System.Windows.Ink.DrawingAttributes;
using Point = System.Windows.Point;

namespace DravoVo
{
  public partial class LayerWindow : BaseWindow, IComponentConnector, IStyleConnector
  {
    private async void TextConvert(object sender)
    {
      Button button1 = sender as Button;
      try
      {
        // Turning off hit testing stops repeated clicks while the async work runs; the finally
        // block turns it back on for every exit path, including the early returns.
        button1.IsHitTestVisible = false;
        await Task.Delay(500);
        if (this.cropElement.Children.Count <= 0)
          return;
        ContentControl contentControl = this.cropElement.Children[0] as ContentControl;
        StrokeCollection strokes = contentControl.Content is StrokeCollection content ? ControlExtensions.Normalize(content.Clone()) : null;
        List<InkStroke> uiStrokes = ControlExtensions.ToUIStrokes(strokes);
        DrawingAttributes drawingAttributes = strokes.First().DrawingAttributes;
        InkAnalyzer analyzerText = new InkAnalyzer();
        analyzerText.AddDataForStrokes((IEnumerable<InkStroke>) uiStrokes);
        uiStrokes.ForEach((Action<InkStroke>) (s => analyzerText.SetStrokeDataKind(s.Id, InkAnalysisStrokeKind.Writing)));
        await analyzerText.AnalyzeAsync();
        string s1 = "";
        double num = 0.0;
        foreach (IInkAnalysisNode node in analyzerText.AnalysisRoot.FindNodes(InkAnalysisNodeKind.InkWord))
        {
          InkAnalysisInkWord inkAnalysisInkWord = (InkAnalysisInkWord) node;
          // A new line starts only when text already exists and this word's top is below the
          // previous word's bottom: a previous bottom of 120 and a top of 130 gives a break, while
          // a top of 110 stays on the same line.
          if (!string.IsNullOrEmpty(s1) && inkAnalysisInkWord.BoundingRect.Top > num)
            s1 += Environment.NewLine;
          num = inkAnalysisInkWord.BoundingRect.Bottom;
          s1 = s1 + inkAnalysisInkWord.RecognizedText + " ";
          analyzerText.RemoveDataForStrokes((IEnumerable<uint>) inkAnalysisInkWord.GetStrokeIds());
        }
        string str = s1.Trim();
        // If recognition gives only whitespace, the user sees an alert instead of getting an empty
        // note.
        if (string.IsNullOrEmpty(str))
        {
          ControlExtensions.Forget(Messenger.Default.NotifyAsync("AppShowAlertMessage", (object) LanguageDictionary.Default.GetValue("ErrorTextAnalyzer")), false);
          this.CloseAllMenu();
          return;
        }
        Point location = MathExtensions.Center(ControlExtensions.GetBounds(contentControl, this.cropElement));
        byte[] bytes = Encoding.UTF8.GetBytes(str);
        var inkPageElement = this.CreateNewPageElement("mp_note.txt", new Point?(location), 30U);
        inkPageElement.State = JsonConvert.SerializeObject((object) new ValueContainer<string>(drawingAttributes.Color.ToString()));
        this.ClearCrop();
        this.CloseAllMenu();
        EventHandler<ListBoxItem> contentCreated = null;
        // The handler removes itself the first time ContentCreated is raised, so it runs only
        // once.
        contentCreated = (s, item) => inkPageElement.ContentCreated -= contentCreated;
        inkPageElement.ContentCreated += contentCreated;
        this.WhiteboardState = WhiteboardState.ElementsMove;
        this.SelectedPageElement = inkPageElement;
        await inkPageElement.SetDataAsync(bytes, null);
      }
      catch
      {
      }
      finally
      {
        button1.IsHitTestVisible = true;
      }
    }
  }
}
