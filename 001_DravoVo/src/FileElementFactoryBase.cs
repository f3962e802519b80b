/*
 * Maps file extensions to concrete factory types found by reflection in the executing assembly,
 * and hands out a fresh factory instance for a given file path. The static Initialize builds the
 * extension table once by instantiating each non-abstract subclass and reading its
 * AllowedExtensions, and Find calls it lazily before looking up the lowercased extension. The
 * protected Initialize animates an item's content container to a new size, then commits transform
 * and size to the InkPageElement and subscribes Content_UpdateSize. Content_UpdateSize shifts the
 * item on later resizes so its centre stays put.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DravoVo.Utils;
using Artefact.Animation;
using System.Runtime.CompilerServices;

namespace DravoVo
{
    public abstract class FileElementFactoryBase
    {
        /// <summary>
        /// Computed once when the type is first used. A subclass whose parameterless construction
        /// fails is caught in Initialize, logged and left out of the table.
        /// </summary>
        static List<Type> typesList = Assembly.GetExecutingAssembly().GetTypes().Where(t => typeof(FileElementFactoryBase).IsAssignableFrom(t) && !t.IsAbstract).ToList();
        static Dictionary<string, Type> fileElementFactoryDictionary;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize()
        {
            // The table is assigned only after the loop finishes, so other code never sees a
            // half-filled dictionary through the field.
            if (fileElementFactoryDictionary != null) return;
            var dict = new Dictionary<string, Type>();

            foreach (Type type in typesList)
            {
                try
                {
                    string[] allowedExtensions = (string[])((FileElementFactoryBase)Activator.CreateInstance(type)).AllowedExtensions;
                    for (int i = 0; i < allowedExtensions.Length; i++)
                    {
                        // Lowercasing here and in Find makes matching case-insensitive. Find looks
                        // up the output of Path.GetExtension, which keeps the leading dot, so keys
                        // only match if AllowedExtensions use that same form.
                        dict.AddOrUpdate(allowedExtensions[i].ToLower(), type);
                    }
                }
                catch (Exception ex)
                {
                    // A failing factory is skipped and the rest still register; the error is
                    // logged only when a logger resolves.
                    var log = ServiceLocator.Default.Resolve<ILogger>();
                    if (log == null) continue;
                    log.Error(ex);
                }
            }

            fileElementFactoryDictionary = dict;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FileElementFactoryBase Find(string filePath)
        {
            // A null or empty path returns null without building the table.
            if (String.IsNullOrEmpty(filePath)) return null;
            string extension = Path.GetExtension(filePath).ToLower();
            if (fileElementFactoryDictionary == null) Initialize();
            if (fileElementFactoryDictionary == null) return null;
            // For example, "Photo.JPG" looks up ".jpg". A new instance is created on each call, so
            // instance state such as initializeTools is never shared between callers.
            if (fileElementFactoryDictionary.TryGetValue(extension, out Type type)) return Activator.CreateInstance(type) as FileElementFactoryBase;

            return null;
        }

        public abstract bool CanDuplicate { get; }
        public abstract bool CanDuplicateAsImage { get; }
        public abstract bool CanOpen { get; }
        public abstract bool CanSend { get; }
        public abstract bool CanDrawOver { get; }

        public abstract Task<FrameworkElement> TryCreateContentAsync(ListBoxItem listBoxItem, Action onDataEdited = null);
        public abstract string[] AllowedExtensions { get; }

        /// <summary>
        /// When time is 0 or less, the size is applied at once and completion runs synchronously.
        /// Otherwise the container eases from its rendered size to newSize over time seconds, and
        /// the item ignores hit testing until completion or cancellation. The zoom limits are set
        /// before either path runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Initialize(ListBoxItem listBoxItem, Size newSize, Size minSize, Size maxSize, double time = 0.4, Action onComplete = null)
        {
            InkPageElement inkPageElement = listBoxItem.DataContext as InkPageElement;
            if (inkPageElement == null) return;

            Canvas canvas = listBoxItem.FindRecursiveParent<Canvas>(null, 1000, false);
            Grid contentCnt = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt");
            FrameworkElement content = listBoxItem.FindRecursiveChildByName<FrameworkElement>("content");
            ContentControl loader = contentCnt.FindRecursiveChildByName<ContentControl>("loader");
            InkCanvasEx innerInks = listBoxItem.FindRecursiveChildByName<InkCanvasEx>("innerInks");

            ManipulationUtils.StopManipulation(listBoxItem);

            ManipulationOptions manipulationOptions = ManipulationUtils.GetManipulationOptions(listBoxItem); manipulationOptions.MaxZoomSize = maxSize; manipulationOptions.MinZoomSize = minSize;

            void OnComplete()
            {
                // The element can be disposed while the animation runs, and in that case nothing
                // is updated.
                if (inkPageElement.IsDisposed) return;
                listBoxItem.UpdateLayout();
                if (content != null) content.AutoAlphaTo(1);
                if (content != null) content.UpdateLayout();
                loader.Visibility = Visibility.Collapsed;
                var transformation = listBoxItem.GetTransformation2D(canvas);
                inkPageElement.SetManipulationData(transformation, false, true);
                inkPageElement.SetSize(newSize, false);
                listBoxItem.IsHitTestVisible = true;
                innerInks.Visibility = Visibility.Visible;

                listBoxItem.RemoveEventHandler("SizeChanged");
                listBoxItem.SizeChanged += new SizeChangedEventHandler(this.Content_UpdateSize);
                if (onComplete != null) onComplete();
            }

            Action onCompleteAction = OnComplete;

            if (time <= 0)
            {
                ControlUtils.SetControlSize(contentCnt, newSize);
                onCompleteAction(); return;
            }

            listBoxItem.IsHitTestVisible = false;

            Size currentSize = contentCnt.RenderSize;

            // Pinning the container to its current rendered size gives the ease an explicit
            // starting value.
            ControlUtils.SetControlSize(contentCnt, currentSize);
            loader.Visibility = Visibility.Collapsed;
            EaseObject ease = ArtefactAnimator.AddEase(contentCnt, ControlUtils.ControlSizeProperty, newSize, time, AnimationTransitions.SineEaseOut, 0d).OnCompleteOrCancel(onCompleteAction, null);

            // Stops the ease if the container leaves the visual tree mid-animation.
            contentCnt.Unloaded += (sx, ex) => ease.Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Content_UpdateSize(object sender, SizeChangedEventArgs ex)
        {
            var inkListBoxItem = (sender as FrameworkElement).FindRecursiveParent<ListBoxItem>(null, 10, true);

            InkPageElement inkPageElement = inkListBoxItem.DataContext as InkPageElement;

            // Ignores collapsed or near-zero sizes, and changes that vanish after rounding to one
            // decimal.
            if (ex.NewSize.Width <= 1 || ex.NewSize.Height <= 1) return;

            if (Math.Round(ex.NewSize.Width, 1) == Math.Round(ex.PreviousSize.Width, 1) && Math.Round(ex.NewSize.Height, 1) == Math.Round(ex.PreviousSize.Height, 1)) return;

            Panel inkOuter = inkListBoxItem.FindRecursiveParent<Panel>(null, 1000, false);

            // Calc panel offset
            Point centerOffsetPoint = new Point((ex.PreviousSize.Width - ex.NewSize.Width) / 2d, (ex.PreviousSize.Height - ex.NewSize.Height) / 2d);
            // For example, a change from 200x100 to 300x150 gives (-50,-25). Translated into
            // inkOuter coordinates, this becomes the new top-left, so the item grows evenly around
            // its centre. Only the offset of the existing matrix is replaced; its scale and
            // rotation are kept.
            Point inkListBoxItemTransformPointToInkOuter = inkListBoxItem.TranslatePoint(centerOffsetPoint, inkOuter);

            Matrix matrix = inkListBoxItem.RenderTransform.Value;

            matrix.OffsetX = inkListBoxItemTransformPointToInkOuter.X;
            matrix.OffsetY = inkListBoxItemTransformPointToInkOuter.Y;

            inkPageElement.SetManipulationData(matrix.Decompose2D(), false, true);

            // Any running ease on the matrix is stopped first so it cannot overwrite the new
            // value. The cast assumes the RenderTransform is a MatrixTransform.
            ArtefactAnimator.StopEase(inkListBoxItem.RenderTransform, MatrixTransform.MatrixProperty);
            (inkListBoxItem.RenderTransform as MatrixTransform).Matrix = matrix;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Task<string> GetOpenCommandAsync(InkPageElement inkPageElement)
        {
            // A null result is the default when a subclass supplies no open command.
            return Task.FromResult((string)null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Task<byte[]> GetImageDataAsync(InkPageElement inkPageElement)
        {
            return Task.FromResult((byte[])null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Task<EmailAttachment> GetEmailAttachmentAsync(InkPageElement inkPageElement)
        {
            // The default attachment is named after the element and points at its FileUrl.
            return Task.FromResult(new EmailAttachment() { FileName = inkPageElement.Name, FilePath = inkPageElement.FileUrl });
        }

        /// <summary>
        /// Subclasses may set this to populate the tools menu; when it is null, InitializeTools
        /// does nothing.
        /// </summary>
        protected Action<PopupMenu> initializeTools;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeTools(PopupMenu menuTools)
        {
            var initTools = initializeTools;
            if (initTools == null) return;
            initTools(menuTools);
        }
    }
}
