/*
 * Keeps one page's preview image as a file at a fixed path and reads or writes its bytes
 * asynchronously. Reads and writes run on the thread pool and wrap file access in the shared
 * locker, calling Wait before and TryRelease after. After a write, a PreviewUrl change notice
 * fires even though the path is unchanged. Dispose blocks later reads and writes and starts
 * deleting the file, and cloning copies the bytes into a sibling page folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DravoVo.Utils;

namespace DravoVo
{
public class InkPagePreview : ObservableObject
{
   bool _isDisposed;

   readonly SingleSemaphore locker;

   public string Key { get; set; }

   public string PreviewUrl { get; private set; }

   public DateTime Date
   {
      get => _Date;
      set
      {
         if(_Date != value)
         {
            _Date = value;
            OnPropertyChanged("Date");
         }
      }
   }

   DateTime _Date;

   public InkPagePreview(string fileUrl)
   {
      locker = new SingleSemaphore();
      PreviewUrl = fileUrl;
      // Going through the setter raises a Date change notice, since the value differs from the
      // default.
      Date = DateTime.Now;
   }

   public bool IsDisposed { get => _isDisposed; }

   public void Dispose()
   {
      // Repeat calls return here, so the locker is disposed and the deletion started only once.
      if(_isDisposed) return;
      _isDisposed = true;
      locker?.Dispose();
      if(string.IsNullOrEmpty(PreviewUrl)) return;
      FileUtils.TryDeleteAsync(PreviewUrl, 2000, false, default(CancellationToken)).Forget(true);
   }

   public async Task SetPreviewDataAsync(byte[] data)
   {
      if(_isDisposed) return;
      // Captured so the background work uses the path as read at call time.
      var previewUrl = PreviewUrl;
      await Task.Run(() =>
                     {
                        try
                        {
                           locker.Wait();
                           FileUtils.WriteAllBytes(previewUrl, data);
                        }
                        catch(Exception)
                        {
                        }
                        finally
                        {
                           locker?.TryRelease();
                        }
                     });
      // Write errors are swallowed above, so this notice fires even when nothing was written.
      OnPropertyChanged(nameof(PreviewUrl));
   }

   public async Task<byte[]> GetPreviewDataAsync()
   {
      if(_isDisposed)
         return null;
      var previewUrl = PreviewUrl;
      return await Task.Run(() =>
                            {
                               try
                               {
                                  locker.Wait();
                                  // A missing file or any read error ends at the null return
                                  // below.
                                  if(File.Exists(previewUrl))
                                     return FileUtils.ReadAllBytes(previewUrl);
                               }
                               catch
                               {
                               }
                               finally
                               {
                                  locker?.TryRelease();
                               }

                               return null;
                            }).ConfigureAwait(false);
   }

   public async Task<InkPagePreview> CloneAsync(string newKey)
   {
      // The new path sits beside the current page's folder. For example, "C:\s\Page-1\preview.jpg"
      // with key "7" gives "C:\s\Page-7\preview.jpg".
      var previewUrl = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(PreviewUrl)), "Page-" + newKey, "preview.jpg");
      var temp = new InkPagePreview(previewUrl)
                 {
                    Key = newKey
                 };
      var bytes = await GetPreviewDataAsync();
      // With no bytes, the clone keeps its path but no file is written there.
      if(bytes != null)
         await temp.SetPreviewDataAsync(bytes);

      return temp;
   }
}
}
