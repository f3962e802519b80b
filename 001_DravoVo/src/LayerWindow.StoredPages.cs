using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// LayerWindow.xaml 的互動邏輯
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>
        /// 將元素加入指定的白板頁面
        /// </summary>
        void AddElementToStatePage(string pageKey, ElementInfo elementInfo)
        {
            // Failures are swallowed so a bad page or element change never interrupts the window.
            try
            {
                // Stored pages are keyed by this prefix plus the page key, and are created on
                // demand when missing.
                InkPage page = GetStateInkPage($"{"inkWhite§"}{pageKey}", true);
                if (page != null)
                    page.AddElement(elementInfo);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 設定指定白板頁面中元素的資料
        /// </summary>
        void SetStatePageElementData(string pageKey, string elementKey, byte[] data, byte[] pdfData)
        {
            try
            {
                InkPage page = GetStateInkPage($"{"inkWhite§"}{pageKey}", true);
                if (page != null)
                    page.SetElementDataAsync(elementKey, data, pdfData);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 從指定的白板頁面移除元素
        /// </summary>
        void RemoveStatePageElement(string pageKey, string elementKey)
        {
            try
            {
                // An element on the page being shown is removed through its list item, which also
                // updates the visible page; the stored page is only touched when no such item is
                // found.
                if (pageKey == CurrentWhiteboardPageKey)
                {
#if OTHER_VERSION // RemoveElementFromCurrentInkPage belongs to another element model; the page's own removal below updates the list (README)
                    var item = ControlExtensions.FindRecursiveChild<ListBoxItem>(pageElements, i =>
                    {
                        var element = i.DataContext as InkPageElement;
                        return element != null && element.Key == elementKey;
                    }, 10, false);
                    if (item != null)
                    {
                        RemoveElementFromCurrentInkPage(item, false);
                        return;
                    }
#endif
                }
                // Removal passes false so that a missing page is not created just to remove
                // something from it.
                InkPage page = GetStateInkPage($"{"inkWhite§"}{pageKey}", false);
                if (page != null)
                    page.RemoveElement(elementKey);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 更新指定白板頁面中元素的狀態
        /// </summary>
        void UpdateStatePageElement(string pageKey, string elementKey, ElementState state)
        {
            try
            {
                InkPage page = GetStateInkPage($"{"inkWhite§"}{pageKey}", true);
                if (page != null)
                    page.UpdateElement(elementKey, state);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 複製一個白板頁面
        /// </summary>
        async Task CloneStatePage(string pageKey, string newPageKey)
        {
            try
            {
                // The source page is fetched with create set to true, so cloning a key with no
                // stored page clones a newly created empty one.
                var newPage = await GetStateInkPage($"{"inkWhite§"}{pageKey}", true).CloneAsync(newPageKey);
                newPage.PageElementUpdated += InkPage_PageElementUpdated;
                var preview = previewWhiteboardList.FirstOrDefault(p => p.Key == pageKey);
                // The current page's thumbnail is refreshed from the live canvas before cloning,
                // so the copy starts from what is on screen.
                if (preview != null && pageKey == CurrentWhiteboardPageKey)
                {
                    var bytes = GetCurrentPreviewData();
                    ControlExtensions.Forget(preview.SetPreviewDataAsync(bytes), true);
                }
                // Add throws if the new key already exists; the catch below then swallows it, and
                // no preview is added.
                inkPagesState.Add($"{"inkWhite§"}{newPageKey}", newPage);
                if (preview != null)
                {
                    var newPreview = await preview.CloneAsync(newPageKey);
                    previewWhiteboardList.Add(newPreview);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 會議變為唯讀時結束筆跡紀錄與投影
        /// </summary>
        void ApplyMeetingReadOnly(object sender)
        {
            // Only the current meeting's read-only change ends drawing and screencasting; events
            // from other meetings are ignored.
            if (!Equals(ApplicationManager.Default.CurrentMeeting, sender))
                return;
            var meeting = ApplicationManager.Default.CurrentMeeting;
            if (meeting != null && !meeting.CanWrite)
            {
                EndCurrentPageDrawing();
#if OTHER_VERSION // the screencast (App.StopScreencast) exists nowhere (README)
                ((App)App.Current).StopScreencast();
#endif
            }
        }

        /// <summary>
        /// 會議變更時更新連線資訊
        /// </summary>
        void RefreshMeetingConnectionInfo(object sender)
        {
            if (Equals(ApplicationManager.Default.CurrentMeeting, sender))
            {
                UpdateServerQR();
#if OTHER_VERSION // App.UpdateUltrasonic belongs to another version and stays out (README)
                ((App)App.Current).UpdateUltrasonic(false);
#endif
            }
        }

        static bool IsInMeetingFolder(InkPage page, string meetingFolder)
        {
            return FileUtils.IsPathChild(page.StorageFolder, meetingFolder);
        }
    }
}
