/*
 * Converts one note file into a standalone HTML page. The note's path is read from standard input,
 * a Save dialog picks the output file, the content is loaded as RTF into a FlowDocument, and
 * WriteElement walks that document and appends HTML to the shared writer. Pictures are saved as
 * JPEG files beside the page in a "<name>.files" folder, along with a copy of style.css. AppMain's
 * result becomes the process exit code: 0 on success, 11 to 14 for the different failures.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace JoinNotes_ExportNotes
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    private string InputPath { get; set; }  // ノートのファイル名
    private string OutputPath { get; set; } // HTMLファイルの出力先 ※フルパスではない
    private string OutputFilename { get; set; }
    private string ResourceDirectoryName { get; set; }
    private const string StyleFilename = "style.css";
    /// <summary>
    /// Bound to outstring only inside AppMain's using block, so WriteElement must be called only
    /// while that block is running.
    /// </summary>
    private StringWriter writer;
    /// <summary>
    /// Shared by every WriteElement call, so the first Paragraph it reaches, at any nesting depth,
    /// is replaced by the title header.
    /// </summary>
    private bool IsFirstParagraph = true;
    private string title;
    private StringBuilder outstring = new StringBuilder();
    /// <summary>
    /// Counts the images written so far and gives each image a unique file name within one export.
    /// </summary>
    private int imageNumber;
    /// <summary>
    /// Lists with these marker styles become &lt;ol&gt;, and every other marker style becomes
    /// &lt;ul&gt;.
    /// </summary>
    private static HashSet<TextMarkerStyle> OrderedMarkerStyle = new HashSet<TextMarkerStyle>() {
      TextMarkerStyle.Decimal,
      TextMarkerStyle.LowerLatin,
      TextMarkerStyle.LowerRoman,
      TextMarkerStyle.UpperLatin,
      TextMarkerStyle.UpperRoman
    };

    private void Application_Startup(object sender, StartupEventArgs e)
    {
      var result = AppMain();
      Shutdown(result);
    }

    /// <summary>
    /// Returns the exit code, so the caller can tell stdin was empty (11), the path is not an
    /// existing file (12), the Save dialog was cancelled (13), or the export failed (14).
    /// </summary>
    int AppMain()
    {
      // 起動引数は使用しない（渡されても無視する）

      try {
        try {
          // Peek returns -1 when stdin has no data to read, so an empty pipe gives 11 instead of
          // blocking or reading a null path.
          if (Console.In != null && Console.In.Peek() == -1) {
            return 11;  // 標準入力が空
          }
          // 標準入力からファイルパスを受け取る
          InputPath = Console.In.ReadLine();
          // File.Exists returns false for null or empty input, so those cases also give 12.
          if (!File.Exists(InputPath)) {
            return 12;  // 無効なコマンド引数
          }

          SaveFileDialog saveDialog = new SaveFileDialog();
          saveDialog.AddExtension = true;
          saveDialog.OverwritePrompt = true;
          saveDialog.DereferenceLinks = true;
          saveDialog.FileName = Path.GetFileNameWithoutExtension(InputPath);
          saveDialog.DefaultExt = ".html";
          saveDialog.Filter = "HTML (.html)|*.html";
          var ret = saveDialog.ShowDialog();
          if (ret.HasValue && ret.Value) {
            // The directory and the file name are stored separately, because the resource folder
            // and the relative links are built from each one.
            OutputPath = Path.GetDirectoryName(saveDialog.FileName);
            OutputFilename = Path.GetFileName(saveDialog.FileName);
          } else {
            OutputPath = null;
            OutputFilename = null;
          }
        } catch (IOException ex) {
          MessageBox.Show(ex.Message
                          + " (" + ex.GetType().Name + ")\n"
                          + ex.Source + "\n"
                          + ex.StackTrace);
        }
        FlowDocument document = new FlowDocument();

        // For example, an output of "note.html" gives the folder "note.files".
        ResourceDirectoryName = Path.GetFileNameWithoutExtension(OutputFilename) + ".files";

        // .jnoteを読み込む
        try {
          using (FileStream fileStream = new FileStream(InputPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            TextRange tr = new TextRange(document.ContentStart, document.ContentEnd);
            tr.Load(fileStream, DataFormats.Rtf);
          }
        } catch (Exception ex) {
          // The note is still read after a cancelled dialog, so a title is resolved before exit
          // code 13 is returned.
          Trace.WriteLine(ex.Message, "* " + ex.Source);
          // A note that can't be read is an export failure, unless the Save dialog was cancelled.
          if (OutputPath != null) {
            throw;
          }
        }

        // 先頭パラグラフをタイトルにする
        for (TextPointer ptr = document.ContentStart; (ptr != null && ptr.CompareTo(document.ContentEnd) <= 0); ptr = ptr.GetNextContextPosition(LogicalDirection.Forward)) {
          // Steps through every context position in document order and stops at the first
          // Paragraph, even one nested inside a list or section, so its plain text becomes the
          // title.
          if (ptr.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementStart) {
            var o = ptr.GetAdjacentElement(LogicalDirection.Forward);
            if (o is Paragraph) {
              var paragraph = (Paragraph)o;
              title = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text;
              break;
            }
          }
        }

        // This covers a note with no paragraph.
        if (title == null) {
          title = Path.GetFileNameWithoutExtension(InputPath);
        }

        if (OutputPath == null) {
          return 13;  // ファイル保存をキャンセル
        }
        // リソースディレクトリの作成
        string resourceDirectory = Path.Combine(OutputPath, ResourceDirectoryName);
        // An existing folder is deleted with all its contents and recreated, so images from an
        // earlier export of the same name don't remain.
        if (Directory.Exists(resourceDirectory)) {
          Directory.Delete(resourceDirectory, true);
        }
        Directory.CreateDirectory(resourceDirectory);

        // HTMLへ変換する
        using (writer = new StringWriter(outstring)) {
          WriteElement(document);
        }

        // HTMLに変換して出力する
        var sw = new StreamWriter(new FileStream(Path.Combine(OutputPath, OutputFilename), FileMode.Create));
        sw.Write(writer.ToString());
        sw.Dispose();

        // スタイルシートをコピー
        var sourceStyle = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), StyleFilename));
        var destStyle = Path.GetFullPath(Path.Combine(OutputPath, ResourceDirectoryName, StyleFilename));
        // GetFullPath normalizes both paths, so the copy is skipped when the output folder is the
        // program's own folder, because File.Copy can't copy a file onto itself.
        if (sourceStyle != destStyle) {
          File.Copy(sourceStyle, destStyle, true);
        }
      } catch (Exception ex) {
        MessageBox.Show(ex.Message
                        + " (" + ex.GetType().Name + ")\n"
                        + ex.Source + "\n"
                        + ex.StackTrace);
        return 14;  // export failed
      }
      return 0;
    }
    /// <summary>
    /// Dispatches on the runtime type, and the order of the checks matters. Span subclasses such as
    /// Bold or Hyperlink only recurse into their inlines, so their formatting is dropped. The
    /// generic TextElement branch comes after the specific ones, so it only catches other elements.
    /// </summary>
    void WriteElement(dynamic unknown)  // 任意の型の要素に対応したWrite()が呼び出される
    {
      if (unknown is Run) {
        Run run = (Run)unknown;
        writer.Write(System.Net.WebUtility.HtmlEncode(run.Text));
        return;
      } else if (unknown is Span) {
        Span span = (Span)unknown;
        foreach (var o in span.Inlines) {
          WriteElement(o);
        }
      } else if (unknown is Paragraph) {
        Paragraph paragraph = (Paragraph)unknown;
        // 段落ごとに改行をはさむ
        writer.Write("\n");
        // The first paragraph's own inlines are never written. Only the resolved title is written,
        // as the page header.
        if (IsFirstParagraph) {
          // タイトル書式で出力
          writer.Write("<header id=\"header\">");
          writer.Write("<h1>");
          writer.Write(System.Net.WebUtility.HtmlEncode(title));
          writer.Write("</h1>");
          writer.Write("</header>\n");
          IsFirstParagraph = false;
        } else if (paragraph.Inlines.Count >= 1) {
          // 要素が1つ以上あるときだけ出力
          foreach (var o in paragraph.Inlines) {
            WriteElement(o);
          }
          // 段落の下部に改行を出力
          writer.Write("<br />\n");
        }
      } else if (unknown is List) {
        List list = (List)unknown;
        if (OrderedMarkerStyle.Contains(list.MarkerStyle)) {
          writer.Write("<ol>");  // 番号
        } else {
          writer.Write("<ul>");  // 記号
        }
        foreach (var o in list.ListItems) {
          writer.Write("<li>");  // 行の始め
          // Each ListItem falls through to the TextElement branch, which writes its Blocks, so
          // item paragraphs end with <br /> inside the <li>.
          WriteElement(o);
          writer.Write("</li>\n");  // 行の終わり
        }
        if (OrderedMarkerStyle.Contains(list.MarkerStyle)) {
          writer.Write("</ol>");
        } else {
          writer.Write("</ul>");
        }
      } else if (unknown is System.Windows.Controls.Image) {
        // 画像を出力ディレクトリにJPEGで保存し相対パスを出力する
        var image = (System.Windows.Controls.Image)unknown;

        // "d4" pads the number to four digits: 0 gives image0000.jpg and 12 gives image0012.jpg.
        var imageFilename = "image" + imageNumber.ToString("d4") + ".jpg";
        imageNumber++;
        using (FileStream stream = new FileStream(Path.Combine(OutputPath, ResourceDirectoryName, imageFilename), FileMode.Create)) {
          JpegBitmapEncoder encoder = new JpegBitmapEncoder();
          // Assumes the image source is a BitmapSource. Any other source makes the cast throw, and
          // AppMain reports that as exit code 14.
          encoder.Frames.Add(BitmapFrame.Create((BitmapSource)image.Source));
          encoder.Save(stream);
        }
        // EscapeDataString percent-encodes characters like spaces, '#' and '?', so "my note.files"
        // becomes "my%20note.files" in the link.
        writer.Write("<img src=\"./" + Uri.EscapeDataString(ResourceDirectoryName) + "/" + imageFilename + "\" />");
      } else if (unknown is FlowDocument) {
        var flowDocument = (FlowDocument)unknown;

        // DOCTYPE宣言
        writer.Write("<!DOCTYPE html>");
        // html
        writer.Write("<html lang=\"ja\">\n");

        // head
        writer.Write("<head>\n");
        writer.Write("<title>" + System.Net.WebUtility.HtmlEncode(title) + "</title>\n");
        writer.Write("<meta charset=\"utf-8\">\n");
        writer.Write("<link rel=\"stylesheet\" href=\"./" + Uri.EscapeDataString(ResourceDirectoryName) + "/" + StyleFilename + "\">\n");
        writer.Write("</head>\n");

        // body
        writer.Write("<body>\n");

        // そのドキュメント
        writer.Write("<div id=\"contents\">\n");
        writer.Write("<article>\n");
        // Each top-level block is written between the <article> tags, so the whole note sits
        // inside the contents div.
        foreach(Block block in flowDocument.Blocks) {
          WriteElement(block);
        }
        writer.Write("</article>\n");
        writer.Write("</div>\n");

        // /body
        writer.Write("</body>\n");

        // /html
        writer.Write("</html>\n");
      } else if (unknown is TextElement) {
        // Writes the type name as an HTML comment, so unhandled elements stay visible in the
        // output.
        writer.Write("<!-- " + unknown.GetType().Name + " -->");
        // 子要素を持つプロパティがあればそれぞれ出力する
        if (unknown.GetType().GetProperty("Blocks") != null) {
          foreach (var o in unknown.Blocks) {
            WriteElement(o);
          }
        }
        if (unknown.GetType().GetProperty("Inlines") != null) {
          foreach (var o in unknown.Inlines) {
            WriteElement(o);
          }
        }
        if (unknown.GetType().GetProperty("Child") != null) {
          WriteElement(unknown.Child);
        }
        if (unknown.GetType().GetProperty("Children") != null) {
          foreach (var o in unknown.Children) {
            WriteElement(o);
          }
        }
      } else {
        // Any other object, for example a UI element that isn't an Image, is written only as a
        // comment with its type name.
        writer.Write("<!-- " + unknown.GetType().Name + " -->");
      }
    }
  }
}
