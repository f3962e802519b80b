/*
 * Builds a meeting recap from a list of page images and two lists of files, working inside a fresh
 * folder under the app's temp location. The page images become one PDF, one page per existing
 * image. A pop-up text note is attached to a page when its image path contains "-note-" and a
 * matching .txt file holds text. If any original or modified files were given, the PDF and those
 * files are packed into a zip; otherwise the PDF alone is the result. The result is moved under a
 * time-stamped unique name into the folder's path, or the system temp directory when that path is
 * empty, and that new path is returned; cancellation at the checkpoints returns null.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace DravoVo
{
    public partial class RecapWindow : BaseWindow
    {
        /// <summary>
        /// Returns the final path of the moved zip or PDF, or null when cancelled or when there was
        /// nothing to produce; progress and stage labels go to the processing object as it works.
        /// </summary>
        private string CreateRecapFiles(FileManagerFolder fmFolder, List<RecapPreview> currentListPages, List<FileManagerFile> currentOriginalFiles, List<FileManagerFile> currentModifiedFiles, Processing processing, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            // A random name without extension gives each call its own working folder for recap.pdf
            // and recap.zip.
            string tempPath = FileUtils.GetAbsolutePath("{Temp}\\" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            try
            {
                // Stays null when there are no pages, which the zip step tests before adding the
                // PDF.
                string temppath = null;

                var myURIs = new List<string>();
                for (int i = 0; i < currentListPages.Count(); i++)
                {
                    myURIs.Add(currentListPages[i].ImagePath);
                }

                if (myURIs.Count > 0)
                {
                    processing.SetProgress(0);

                    // create pdf
                    processing.SetLabel(LanguageDictionary.Default.GetValue("RecapPages"));
                    temppath = System.IO.Path.Combine(tempPath, "recap.pdf");

                    var first = myURIs.First();
                    var firstImageDimension = ImageUtils.GetImageSizeFromUri(new Uri(first));
                    // Every page takes the size of the first image; later images are scaled into
                    // that size rather than getting pages of their own size.
                    iTextSharp.text.Document doc = new Document(new iTextSharp.text.Rectangle((float)firstImageDimension.Width, (float)firstImageDimension.Height));
                    using (FileStream fs = new FileStream(temppath, FileMode.Create))
                    {
                        PdfWriter writer = PdfWriter.GetInstance(doc, fs);
                        writer.SetPdfVersion(PdfWriter.PdfVersion16);

                        doc.Open();

                        // Content is added to the opened first page before the loop, so the loop
                        // only calls NewPage for the images after the first.
                        doc.Add(new Chunk(""));

                        Image image = null;

                        for (int u = 0; u < myURIs.Count; u++)
                        {
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }

                            // set current image
                            string uri = myURIs[u];
                            // A missing image path adds no page, but progress still moves on for
                            // it.
                            if (File.Exists(uri))
                            {
                                // add new page
                                if (u > 0)
                                {
                                    doc.NewPage();
                                }
                                image = Image.GetInstance(uri);

                                // fit image
                                image.ScaleToFit(doc.PageSize.Width, doc.PageSize.Height);

                                // ScaleToFit keeps the aspect ratio, so anchoring at the
                                // bottom-left corner leaves any spare space at the top or right.
                                image.SetAbsolutePosition(0, 0);

                                // add image
                                doc.Add(image);

                                if (uri.Contains("-note-"))
                                {
                                    // Despite its name this holds the image's directory; the note
                                    // file is looked up beside the image, e.g. C:\rec\p-note-3.png
                                    // pairs with C:\rec\p-note-3.txt.
                                    var fileName = Path.GetDirectoryName(uri);
                                    var noteFile = Path.Combine(fileName, Path.GetFileNameWithoutExtension(uri) + ".txt");
                                    if (File.Exists(noteFile))
                                    {
                                        var text = File.ReadAllText(noteFile);
                                        if (!string.IsNullOrEmpty(text))
                                        {
                                            // A zero-size rectangle at the page centre sets where
                                            // the note icon sits; it is added to whichever page is
                                            // current.
                                            iTextSharp.text.pdf.PdfAnnotation userComment = new
                                                    iTextSharp.text.pdf.PdfAnnotation(writer, new
                                                    Rectangle(doc.PageSize.Width / 2, doc.PageSize.Height / 2, doc.PageSize.Width / 2, doc.PageSize.Height / 2));

                                            userComment.Put(PdfName.Subtype, PdfName.Text);
                                            userComment.Put(PdfName.Contents, new PdfString(text));
                                            userComment.Put(PdfName.Name, new PdfName("Note"));
                                            // Open set to true asks viewers to show the note's
                                            // pop-up already opened.
                                            userComment.Put(PdfName.Open, PdfBoolean.Pdftrue);

                                            writer.AddAnnotation(userComment);
                                        }
                                    }
                                }
                            }

                            // Fraction of images handled, skipped ones included; with 4 images the
                            // second pass reports 2/4 = 0.5.
                            processing.SetProgress((u + 1) / Convert.ToDouble(myURIs.Count));
                        }

                        doc.Close();
                        writer.Close();
                    }
                }

                // On cancellation the partial PDF stays in the working folder, which the finally
                // block then deletes.
                if (token.IsCancellationRequested)
                {
                    return null;
                }

                string tempFile = null;
                DateTime time;

                if (currentOriginalFiles.Count() > 0 || currentModifiedFiles.Count() > 0)
                {
                    processing.SetProgress(0);
                    processing.SetLabel(LanguageDictionary.Default.GetValue("RecapFiles"));

                    // create zip
                    var zipName = Path.Combine(tempPath, "recap.zip");

                    // add every file
                    double current = 0;
                    // The extra 1 counts the PDF step; with 2 original and 3 modified files total
                    // is 6, so after the PDF step progress is 1/6.
                    double total = currentOriginalFiles.Count() + currentModifiedFiles.Count() + 1;

                    using (var fileStream = new FileStream(zipName, FileMode.Create, FileAccess.Write))
                    using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
                    {
                        // The PDF goes into the zip root as recap.pdf only if it was written; the
                        // progress step counts either way.
                        if (!string.IsNullOrEmpty(temppath) && File.Exists(temppath))
                        {
                            using (var fileToCompressStream = new FileStream(temppath, FileMode.Open, FileAccess.Read))
                            using (var stream = archive.CreateEntry(System.IO.Path.GetFileName(temppath)).Open())
                            {
                                fileToCompressStream.CopyTo(stream);
                            }
                        }
                        current++;
                        processing.SetProgress(current / total);

                        for (int i = 0; i < currentOriginalFiles.Count; i++)
                        {
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }
                            FileManagerFile file = currentOriginalFiles[i];
                            if (File.Exists(file.FullPath))
                            {
                                using (var fileToCompressStream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read))
                                using (var entryStream = archive.CreateEntry("Original Files/" + file.Name).Open())
                                {
                                    fileToCompressStream.CopyTo(entryStream);
                                }
                            }
                            current++;
                            processing.SetProgress(current / total);
                        }

                        var currentFileNames = new List<string>();

                        for (int i = 0; i < currentModifiedFiles.Count; i++)
                        {
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }
                            FileManagerFile file = currentModifiedFiles[i];
                            if (File.Exists(file.FullPath))
                            {
                                string fileName = string.Empty;
                                // Modified file names are cleaned with "_" as the replacement and
                                // then passed with currentFileNames through CheckCurrentFileName
                                // before being used as entry names.
                                fileName = CheckCurrentFileName(FileUtils.CleanFileName(file.Name, "_", true), currentFileNames);

                                using (var fileToCompressStream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read))
                                using (var entryStream = archive.CreateEntry("Modified Files/" + fileName).Open())
                                {
                                    fileToCompressStream.CopyTo(entryStream);
                                }
                            }

                            current++;
                            processing.SetProgress(current / total);
                        }
                    }

                    // Checked after the using blocks, so the archive and its stream are already
                    // closed when null is returned.
                    if (token.IsCancellationRequested)
                    {
                        return null;
                    }

                    if (!string.IsNullOrEmpty(fmFolder.FullPath))
                    {
                        time = DateTime.Now;
                        // The name holds the hour, minute and second, e.g. meeting_14.05.09.zip,
                        // and the "{0}_{1}" pattern is passed to GenerateUniqueFilePath.
                        tempFile = FileUtils.GenerateUniqueFilePath(Path.Combine(fmFolder.FullPath, "meeting_" + time.ToString("HH.mm.ss") + ".zip"), "{0}_{1}");
                        FileUtils.TryMove(zipName, tempFile);
                    }
                    else
                    {
                        time = DateTime.Now;
                        tempFile = FileUtils.GenerateUniqueFilePath(Path.Combine(System.IO.Path.GetTempPath(), "meeting_" + time.ToString("HH.mm.ss") + ".zip"), "{0}_{1}");
                        FileUtils.TryMove(zipName, tempFile);
                    }

                    return tempFile;
                }

                // Reached only when no files were given, so the PDF alone becomes the result.
                if (File.Exists(temppath))
                {
                    if (!string.IsNullOrEmpty(fmFolder.FullPath))
                    {
                        time = DateTime.Now;
                        tempFile = FileUtils.GenerateUniqueFilePath(Path.Combine(fmFolder.FullPath, "meeting_" + time.ToString("HH.mm.ss") + ".pdf"), "{0}_{1}");
                        FileUtils.TryMove(temppath, tempFile);
                    }
                    else
                    {
                        time = DateTime.Now;
                        tempFile = FileUtils.GenerateUniqueFilePath(Path.Combine(System.IO.Path.GetTempPath(), "meeting_" + time.ToString("HH.mm.ss") + ".pdf"), "{0}_{1}");
                        FileUtils.TryMove(temppath, tempFile);
                    }

                    return tempFile;
                }
            }
            finally
            {
                // The working folder is deleted without waiting when results went to the folder's
                // path or the run was cancelled; when the system temp directory was used and the
                // run finished, it is left in place.
                if (!string.IsNullOrEmpty(fmFolder.FullPath) || token.IsCancellationRequested)
                {
                    FileUtils.TryDeleteAsync(tempPath).Forget();
                }
            }

            // Reached when there were no pages and no files, or when no PDF file exists to move.
            return null;
        }
    }
}
