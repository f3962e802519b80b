/*
 * A WPF control that turns a list of file paths into a horizontally paged viewer. Each image
 * becomes one page, and each document is converted to PDF if needed, counted, and rendered page by
 * page into PNG files in a per-document tile folder. LoadDocumentAsync builds the PageUrl list,
 * sizes every page from the first page that has a URL, and publishes DocumentSize, PagesList and
 * SelectedIndex. A change of SelectedIndex scrolls to index * ActualWidth and fills in the
 * selected page and its neighbours through the generateActionAsync closure. Control_Unloaded is
 * the shared reset: it cancels loadCTS and pageCTS and clears state before every load, on unload
 * and on template application. When Browsable is on, manipulation handlers go on this control or
 * on its nearest manipulation-enabled ancestor, so that touch drags drive the scroller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Artefact.Animation;
using DravoVo.Utils;
using Size = System.Windows.Size;

namespace DravoVo
{
	[TemplatePart(Name = "PART_Pages", Type = typeof(ListBoxEx))]
	public partial class DocumentViewerControl : Control
	{
		#region Events

		#region IsInScrollChanged

		/// <summary>
		/// Read-only key; IsInScroll is set only through UpdateIsInScroll, and its change callback
		/// raises IsInScrollChanged.
		/// </summary>
		public static readonly DependencyPropertyKey IsInScrollPropertyKey = DependencyProperty.RegisterReadOnly("IsInScroll", typeof(bool), typeof(DocumentViewerControl), new PropertyMetadata(false, OnIsInScrollChanged));

		public new event DependencyPropertyChangedEventHandler IsInScrollChanged;

		public static readonly DependencyProperty IsInScrollProperty = IsInScrollPropertyKey.DependencyProperty;

		public bool IsInScroll
		{
			get { return (bool)GetValue(IsInScrollProperty); }
			private set { SetValue(IsInScrollPropertyKey, value); }
		}

		private static void OnIsInScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
			((DocumentViewerControl)d).OnIsInScrollChanged(e);

		private void OnIsInScrollChanged(DependencyPropertyChangedEventArgs e)
		{
			if (IsInScrollChanged != null)
				IsInScrollChanged.Invoke(this, e);
		}

		#endregion IsInScrollChanged

		#region Browsable

		//
		// Browsable Dependency Property
		//

		public static readonly DependencyProperty BrowsableProperty = DependencyProperty.Register("Browsable", typeof(bool), typeof(DocumentViewerControl), new PropertyMetadata(false, OnBrowsableChanged));

		/// <summary>
		/// Setting this goes through SetBrowsable, which ignores the change while the control is
		/// not loaded or is busy. Control_Load and the end of LoadDocumentAsync apply the current
		/// value later.
		/// </summary>
		public bool Browsable
		{
			get { return (bool)GetValue(BrowsableProperty); }
			set { SetValue(BrowsableProperty, value); }
		}

		private static void OnBrowsableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as DocumentViewerControl)?.SetBrowsable((bool)e.NewValue);
		}

		#endregion Browsable

		#region IsDraggin

		/// <summary>
		/// The <see cref="IsDragging" /> read-only dependency property key.
		/// </summary>
		public static readonly DependencyPropertyKey IsDraggingPropertyKey =
			DependencyProperty.RegisterReadOnly("IsDragging", typeof(bool), typeof(DocumentViewerControl), new PropertyMetadata(false));

		/// <summary>
		/// The <see cref="IsDragging" /> dependency property.
		/// </summary>
		public static readonly DependencyProperty IsDraggingProperty = IsDraggingPropertyKey.DependencyProperty;

		/// <summary>
		/// Gets a value indicating whether the scroll viewer is in dragging state.
		/// </summary>
		public bool IsDragging
		{
			get { return (bool)GetValue(IsDraggingProperty); }
			private set { SetValue(IsDraggingPropertyKey, value); }
		}

		#endregion IsDraggin

		#region Path

		/// <summary>
		/// The <see cref="Path" /> dependency property.
		/// </summary>
		public static readonly DependencyProperty PathProperty =
			DependencyProperty.Register("Path", typeof(string[]), typeof(DocumentViewerControl), new PropertyMetadata(null, OnPathChanged));

		/// <summary>
		/// Локальный путь к документу.
		/// </summary>
		[TypeConverter(typeof(StringArrayConverter))]
		public string [] Path
		{
			get { return (string [])GetValue(PathProperty); }
			// Every new value starts a new load through OnPathChanged, and that load first cancels
			// any load still running.
			set { SetValue(PathProperty, value); }
		}

		private static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as DocumentViewerControl)?.OnPathChanged(e);
		}


		/// <summary>
		/// Occurs when the value of the <see cref="Path" /> property changes.
		/// </summary>
		public event DependencyPropertyChangedEventHandler PathChanged;

		/// <summary>
		/// Raises the <see cref="PathChanged" /> event.
		/// </summary>
		/// <param name="e">A <see cref="DependencyPropertyChangedEventArgs" /> that contains the event data.</param>
		private void OnPathChanged(DependencyPropertyChangedEventArgs e)
		{
			PathChanged?.Invoke(this, e);

			// The task is not awaited. LoadDocumentAsync catches exceptions from its own work and
			// reports them through PathError.
			LoadDocumentAsync().Forget();
		}
		#endregion Path

		#region Stretch

		/// <summary>
		/// The <see cref="Stretch" /> dependency property.
		/// </summary>
		public static readonly DependencyProperty StretchProperty =
			DependencyProperty.Register("Stretch", typeof(StretchMode), typeof(DocumentViewerControl), new PropertyMetadata(StretchMode.Fill));

		/// <summary>
		/// Gets or sets the <see cref="Stretch" />.
		/// </summary>
		public StretchMode Stretch
		{
			get { return (StretchMode)GetValue(StretchProperty); }
			set { SetValue(StretchProperty, value); }
		}
		#endregion Stretch

		#region PathLoaded

		/// <summary>
		/// With Direct routing the event reaches handlers on this control only. It is raised after
		/// each completed load, including one that found no pages.
		/// </summary>
		public static readonly RoutedEvent PathLoadedEvent = EventManager.RegisterRoutedEvent("PathLoaded", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(DocumentViewerControl));

		public event RoutedEventHandler PathLoaded
		{
			add { AddHandler(PathLoadedEvent, value); }
			remove { RemoveHandler(PathLoadedEvent, value); }
		}

		protected void RaisePathLoaded()
		{
			RaiseEvent(new RoutedEventArgs(PathLoadedEvent));
		}

		#endregion PathLoaded

		#region PathError

		/// <summary>
		/// Raised when LoadDocumentAsync catches an exception, for example when a document cannot
		/// be converted to PDF.
		/// </summary>
		public static readonly RoutedEvent PathErrorEvent = EventManager.RegisterRoutedEvent("PathError", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(DocumentViewerControl));

		public event RoutedEventHandler PathError
		{
			add { AddHandler(PathErrorEvent, value); }
			remove { RemoveHandler(PathErrorEvent, value); }
		}

		protected void RaisePathError()
		{
			RaiseEvent(new RoutedEventArgs(PathErrorEvent));
		}


		#endregion PathError

		#region ImagesGenerator

		/// <summary>
		/// The <see cref="ImagesGeneratorPropertyKey" /> read-only dependency property key.
		/// </summary>
		public static readonly DependencyPropertyKey ImagesGeneratorPropertyKey =
			DependencyProperty.RegisterReadOnly("ImagesGenerator", typeof(ImagesGenerator), typeof(DocumentViewerControl), new PropertyMetadata(null));

		/// <summary>
		/// The <see cref="ImagesGenerator" /> read-only dependency property.
		/// </summary>
		public static readonly DependencyProperty ImagesGeneratorProperty = ImagesGeneratorPropertyKey.DependencyProperty;

		/// <summary>
		/// Gets the value of the <see cref="ImagesGenerator" /> dependency property.
		/// </summary>
		public ImagesGenerator ImagesGenerator
		{
			get { return (ImagesGenerator)GetValue(ImagesGeneratorProperty); }
			private set { SetValue(ImagesGeneratorPropertyKey, value); }
		}

		#endregion ImagesGenerator

		#region Quality

		/// <summary>
		/// The default of 150 is copied into the generator by the constructor. Later changes are
		/// pushed through OnQualityChanged.
		/// </summary>
		public static readonly DependencyProperty QualityProperty = DependencyProperty.Register("Quality", typeof(int), typeof(DocumentViewerControl), new PropertyMetadata(150, OnQualityChanged));

		public int Quality
		{
			get { return (int)GetValue(QualityProperty); }
			set { SetValue(QualityProperty, value); }
		}

		private static void OnQualityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as DocumentViewerControl)?.OnQualityChanged(e);
		}

		private void OnQualityChanged(DependencyPropertyChangedEventArgs e)
		{
			var quality = ImagesGenerator as PdfPagesImagesGenerator;
			// A generator of any other type has no Quality to update, so the change is dropped.
			if (quality == null) return;

			quality.Quality = (int)e.NewValue;
		}

		#endregion Quality

		#region IsBusy

		/// <summary>
		/// The <see cref="IsBusyPropertyKey" /> read-only dependency property key.
		/// </summary>
		public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly("IsBusy", typeof(bool), typeof(DocumentViewerControl), new PropertyMetadata(false));

		/// <summary>
		/// The <see cref="IsBusy" /> read-only dependency property.
		/// </summary>
		public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;

		/// <summary>
		/// Gets the value of the <see cref="IsBusy" /> dependency property.
		/// </summary>
		public bool IsBusy
		{
			get { return (bool)GetValue(IsBusyProperty); }
			private set { SetValue(IsBusyPropertyKey, value); }
		}
		#endregion IsBusy

		#region SelectedIndex

		/// <summary>
		/// The <see cref="SelectedIndex" /> dependency property.
		/// </summary>
		public new event DependencyPropertyChangedEventHandler SelectedIndexChanged;
		/// <summary>
		/// -1 means no page is selected. Control_Unloaded restores it, so each load's first
		/// assignment is always a real change and fires OnSelectedIndexChanged.
		/// </summary>
		public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(DocumentViewerControl), new PropertyMetadata(-1, OnSelectedIndexChanged));

		/// <summary>
		/// Gets or sets a value indicating the сurrent page index.
		/// </summary>
		public int SelectedIndex
		{
			get { return (int)GetValue(SelectedIndexProperty); }
			set { SetValue(SelectedIndexProperty, value); }
		}

		private static void OnSelectedIndexChanged(DependencyObject d, 
			DependencyPropertyChangedEventArgs e) =>
			(d as DocumentViewerControl)?.OnSelectedIndexChanged(e);

		#endregion SelectedIndex

		#region ImagesStorage

		/// <summary>
		/// The <see cref="ImagesStoragePropertyKey" /> read-only dependency property key.
		/// </summary>
		public static readonly DependencyPropertyKey ImagesStoragePropertyKey =
			DependencyProperty.RegisterReadOnly("ImagesStorage", typeof(ConcurrentDictionary<string, object>), typeof(DocumentViewerControl), new PropertyMetadata(null));

		/// <summary>
		/// The <see cref="ImagesStorage" /> read-only dependency property.
		/// </summary>
		public static readonly DependencyProperty ImagesStorageProperty = ImagesStoragePropertyKey.DependencyProperty;

		/// <summary>
		/// Gets the value of the <see cref="ImagesStorage" /> dependency property.
		/// </summary>
		public ConcurrentDictionary<string, object> ImagesStorage
		{
			get { return (ConcurrentDictionary<string, object>)GetValue(ImagesStorageProperty); }
			// Cleared on every reset in Control_Unloaded.
			private set { SetValue(ImagesStoragePropertyKey, value); }
		}
		#endregion ImagesStorage

		#region DocumentSize

		/// <summary>
		/// The <see cref="DocumentSizePropertyKey" /> read-only dependency property key.
		/// </summary>
		public static readonly DependencyPropertyKey DocumentSizePropertyKey =
			DependencyProperty.RegisterReadOnly("DocumentSize", typeof(Size), typeof(DocumentViewerControl), new PropertyMetadata(Size.Empty, OnDocumentSizeChanged));

		/// <summary>
		/// Raised when DocumentSize changes, which happens once per successful load and again on
		/// reset to Size.Empty.
		/// </summary>
		public event DependencyPropertyChangedEventHandler DocumentSizeChanged;
		/// <summary>
		/// The <see cref="DocumentSize" /> read-only dependency property.
		/// </summary>
		public static readonly DependencyProperty DocumentSizeProperty = DocumentSizePropertyKey.DependencyProperty;

		/// <summary>
		/// Gets the value of the <see cref="DocumentSize" /> dependency property.
		/// </summary>
		public Size DocumentSize
		{
			// Holds the pixel size of the first page that has a URL, and is applied to every page.
			// It is Size.Empty when nothing is loaded.
			get { return (Size)GetValue(DocumentSizeProperty); }
			private set { SetValue(DocumentSizePropertyKey, value); }
		}

		private static void OnDocumentSizeChanged(DependencyObject d, 
			DependencyPropertyChangedEventArgs e) =>
			(d as DocumentViewerControl)?.OnDocumentSizeChanged(e);
			
		private void OnDocumentSizeChanged(DependencyPropertyChangedEventArgs e)
		{
			if (DocumentSizeChanged != null)
				DocumentSizeChanged.Invoke(this, e);
		}
		#endregion DocumentSize

		#region PagesList

		public static readonly DependencyPropertyKey PagesListPropertyKey =
			DependencyProperty.RegisterReadOnly("PagesList", typeof(ObservableCollection<PageUrl>), typeof(DocumentViewerControl), new PropertyMetadata(null));

		public static readonly DependencyProperty PagesListProperty = PagesListPropertyKey.DependencyProperty;

		public ObservableCollection<PageUrl> PagesList
		{
			get { return (ObservableCollection<PageUrl>)GetValue(PagesListProperty); }
			// Items are replaced, never edited in place, so the collection raises a Replace
			// notification and bound items refresh when a page URL arrives.
			protected set { SetValue(PagesListPropertyKey, value); }
		}

		#endregion PagesList

		#endregion Events

		#region Private Properties

		/// <summary>
		/// Cancels the running LoadDocumentAsync. A new source is created for each load.
		/// </summary>
		private CancellationTokenSource loadCTS;
		private ListBoxEx list;
		/// <summary>
		/// Maps a global page index to a PNG path, rendering the file if needed. It is rebuilt for
		/// each document processed, so it holds the closure of the most recently processed
		/// document.
		/// </summary>
		private Func<int, CancellationToken, Task<string>> generateActionAsync;
		/// <summary>
		/// Cancels page rendering started by the last selection change. It is replaced on each
		/// non-negative selection.
		/// </summary>
		private CancellationTokenSource pageCTS;
		/// <summary>
		/// The ancestor whose manipulation events are hooked, or null when handlers sit on this
		/// control itself. It is cleared by DetachManipulationEvents.
		/// </summary>
		private FrameworkElement parentManipulatorElement;
		private Panel manipulatorContainer;

		private ScrollViewerEx scroller;

		/// <summary>
		/// Undoes exactly what the last AttachManipulationEvents did; null when nothing is
		/// attached.
		/// </summary>
		protected Action _DetachManipulationEvents;

		#endregion Private Properties

		#region Costructor

		static DocumentViewerControl()
		{
			// Points the default style lookup at this type, so the theme template supplying
			// PART_Pages is used.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(DocumentViewerControl), new FrameworkPropertyMetadata(typeof(DocumentViewerControl)));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DocumentViewerControl"/> class.
		/// </summary>
		public DocumentViewerControl()
		{
			// The generator is created with the Quality value at construction time; later changes
			// reach it through OnQualityChanged.
			ImagesGenerator = new PdfPagesImagesGenerator { Quality = Quality };
			ImagesStorage = new ConcurrentDictionary<string, object>();
			Loaded += Control_Load;
			Unloaded += Control_Unloaded;
		}
		#endregion Constructor

		/// <summary>
		/// Applies the control template and reloads the document.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Cancels loads and clears state before the template part is swapped, so no in-flight
			// load writes into the old list.
			Control_Unloaded(this, EventArgs.Empty);
			list = GetTemplateChild("PART_Pages") as ListBoxEx;
			// Forces the Scroller getter to search the new template for its ScrollViewerEx.
			scroller = null;
			// Reloads straight away if the control is already loaded; otherwise the Loaded event
			// does it later.
			Control_Load(this, EventArgs.Empty);
		}

		#region Event Handlers

		/// <summary>
		/// Handles the Load event of the Control control.
		/// </summary>
		/// <param name="s">The source of the event.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void Control_Load(object s, EventArgs e)
		{
			// OnApplyTemplate also calls this, possibly before the control is in the visual tree.
			if (!IsLoaded) return;

			if (Scroller != null) Scroller.Browsable = Browsable;

			LoadDocumentAsync().Forget();
		}

		private void Control_Unloaded(object s, EventArgs e)
		{
			// Cancellation comes first, so loads and page rendering stop before the state they
			// write is cleared.
			StopLoadDocuments();
			DetachManipulationEvents();

			var s1 = ImagesStorage;
			if (s1 != null) s1.Clear(); 
			SelectedIndex = -1;
			DocumentSize = Size.Empty;
			generateActionAsync = null;
			PagesList = null;
		}

		#endregion Event Handlers


		/// <summary>
		/// Загрузка документа.
		/// </summary>
		public async Task LoadDocumentAsync()
		{
			if (!IsLoaded) return;
			if (list == null) return;

			var token = CancellationToken.None;
			try
			{
				// Cancels the previous load's sources and resets all published state, so the
				// newest call always supersedes an older one.
				Control_Unloaded(this, EventArgs.Empty);

				loadCTS = new CancellationTokenSource();
				token = loadCTS.Token;

				// запрет повторного вызова метода
				IsBusy = true;
				// A superseded load clears IsBusy through this callback. The next load then sets
				// it again right after Control_Unloaded has run.
				token.Register(() =>
				{
					IsBusy = false;
				});

				// создаем страницы
				var pages = new List<PageUrl>();
				var files = Path;
				if (files != null && files.Length != 0)
				{
					// Conversion, page counting and page rendering are queued on a TaskFactory
					// bound to PriorityScheduler.Lowest.
					var factory = new TaskFactory(PriorityScheduler.Lowest);

					// пробегаемся по страницам
					foreach (var f in files)
					{
						if (token.IsCancellationRequested) return;

						// Entries that FileUtils.GetAbsolutePath cannot resolve are skipped
						// without error.
						var currentPath = FileUtils.GetAbsolutePath(f);
						if (string.IsNullOrEmpty(currentPath))
							continue;

						// файл
						var fileInfo = await Task.Run(() => new FileInfo(currentPath));
						if (token.IsCancellationRequested) return;
						if (!fileInfo.Exists)
							continue;

						if (FileUtils.IsImage(fileInfo.FullName))
						{
							// An image is one page whose URL is its own full path, so it needs no
							// rendering.
							pages.Add(new PageUrl(pages.Count, fileInfo.FullName, Size.Empty));
							continue;
						}

						// Files that are neither images nor documents add no pages.
						if (!FileUtils.IsDoc(fileInfo.FullName))
							continue;

						string pdfFile = null;
						// A PDF is read in place. Any other document is converted into render.pdf
						// in its tile folder, which also holds the rendered page PNGs.
						var tempFolder = MultiScaleImage.GetFolderTiles(fileInfo.FullName);
						if (FileUtils.IsPdf(fileInfo.FullName))
						{
							pdfFile = fileInfo.FullName;
						}
						else
						{
							pdfFile = System.IO.Path.Combine(tempFolder, "render.pdf");
						}

						// An existing render.pdf is reused. If conversion still leaves no file,
						// the thrown exception ends the load with PathError.
						if (!File.Exists(pdfFile))
						{
							await factory.StartNew(() => DocumentUtils.ConvertDocToPdf(fileInfo.FullName, pdfFile, token));
							if (token.IsCancellationRequested) return;

							if (!File.Exists(pdfFile))
								throw new Exception("Document Convert Error");
						}

						// The PDF is registered with the generator before any of its pages are
						// requested.
						if (ImagesGenerator != null)
							ImagesGenerator.AddSource(pdfFile);

						int npages = await factory.StartNew(() => DocumentUtils.GetNumberOfPagesInPdf(pdfFile, token));
						if (token.IsCancellationRequested) return;

						// Position of this document's first page in the shared page list.
						var firstIndex = pages.Count;

						generateActionAsync = async (num, cancel) =>
						{
							string result = null;
							// Indices below this document's first page belong to earlier files, so
							// null is returned for them.
							if (num < firstIndex)
								return result;
							try
							{
								// Page files are named one-based: this document's first page is
								// cached as "page1.png".
								var fileName = System.IO.Path.Combine(tempFolder, string.Format("page{0}.png", num - firstIndex + 1));
								// An existing PNG acts as a cache; the generator runs only when
								// the file is missing and reports success.
								if (File.Exists(fileName))
									result = fileName;
								else if (ImagesGenerator != null && await ImagesGenerator.GenerateAsync(factory, fileName, null, cancel))
									result = fileName;
							}
							catch (Exception ex)
							{
								// Rendering errors are logged and the page keeps a null URL
								// instead of failing the load.
								ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
							}

							return result;
						};

						// Only the first page is rendered during the load; the rest get a null URL
						// and are filled in by OnSelectedIndexChanged. In the example, pages 1 to
						// 3 are added and only page 1 gets a URL.
						for (int i = 0; i < npages; i++)
						{
							string url = null;
							if (i == 0)
							{
								url = await generateActionAsync(firstIndex, token);
								if (token.IsCancellationRequested) return;
							}

							pages.Add(new PageUrl(pages.Count, url, Size.Empty));
						}
					}
				}

				if (pages.Count > 0)
				{
					// определяем размер страниц
					var firstPage = pages.FirstOrDefault(s => !string.IsNullOrEmpty(s.Url));
					// A single size is measured and copied to every page, so all pages are laid
					// out alike.
					var size = await ImageUtils.GetImageSizeFromUriAsync(new Uri(firstPage.Url, UriKind.Absolute), token, true);
					if (token.IsCancellationRequested) return;
					for (int i = 0; i < pages.Count; i++)
					{
						var p = pages[i];
						pages[i] = new PageUrl(p.Index, p.Url, size);
					}

					DocumentSize = size;
					// The collection is published before SelectedIndex, so the selection handler
					// finds the pages it must render.
					PagesList = new ObservableCollection<PageUrl>(pages);
					// This runs while IsBusy is still true, so OnSelectedIndexChanged jumps to the
					// page without animation.
					SelectedIndex = firstPage.Index;
					// SetBrowsable ignores changes while busy, so the manipulation handlers are
					// attached here once pages exist.
					if (Browsable)
						AttachManipulationEvents();
				}
				else
				{
					// With no usable files, everything is reset to the empty state, but PathLoaded
					// is still raised.
					DocumentSize = Size.Empty;
					PagesList = null;
					SelectedIndex = -1;
					generateActionAsync = null;
				}

				RaisePathLoaded();
			}
			catch (Exception)
			{
				RaisePathError();
			}
			finally
			{
				// After cancellation IsBusy was already cleared by the token callback, and a newer
				// load may have set it again, so it must not be touched here.
				if (!token.IsCancellationRequested)
					IsBusy = false;
			}
		}

		private void StopLoadDocuments()
		{
			// Page rendering is stopped before loading, then both sources are cancelled and
			// disposed.
			pageCTS?.TryCancel();
			pageCTS?.Dispose();

			loadCTS?.TryCancel();
			loadCTS?.Dispose();
		}

		#region Browsable
		private void SetBrowsable(bool value)
		{
			// While not loaded or busy the value is ignored; Control_Load and LoadDocumentAsync
			// apply Browsable afterwards.
			if (!IsLoaded)
				return;
			if (IsBusy)
				return;

			if (Scroller != null)
				Scroller.Browsable = value;

			if (value)
				AttachManipulationEvents();
			else
				DetachManipulationEvents();
		}
		#endregion Browsable

		#region Scroller
		private ScrollViewerEx Scroller
		{
			get
			{
				// The scroller is found lazily inside the list's visual tree and stays null until
				// the template has built one. Handlers are subscribed once per found instance.
				if (scroller == null)
				{
					scroller = list?.FindRecursiveChild<ScrollViewerEx>();
					if (scroller != null)
					{
						scroller.IsDraggingChanged += Scroller_IsDraggingChanged;
						scroller.ScrollChanged += Scroller_ScrollChanged;
					}
				}
				return scroller;
			}
		}

		private void Scroller_IsDraggingChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Mirrors the scroller's drag state. Only the end of a drag, with a page selected,
			// picks a page.
			IsDragging = (bool)e.NewValue;
			if (IsDragging || SelectedIndex < 0)
				return;

			// A drag ends on the page nearest its offset: with ActualWidth 800, offset 1300 selects
			// index 2 (OnSelectedIndexChanged scrolls there and renders its neighbours); a drag short
			// of half a page scrolls back to the selected one.
			var index = (int)Math.Round(Scroller.HorizontalOffset / ActualWidth);
			if (index != SelectedIndex)
				SelectedIndex = index;
			else
				Scroller.ScrollHorizontalTo(index * ActualWidth, 0.5, AnimationTransitions.SineEaseOut, 0);
		}

		private void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			UpdateIsInScroll();
		}

		private void UpdateIsInScroll()
		{
			var size = DocumentSize;
			// Size.Empty has a negative width, so this covers both "nothing loaded" and "nothing
			// selected".
			if (!(size.Width > 0) || SelectedIndex < 0)
			{
				IsInScroll = false;
				return;
			}

			// Example: SelectedIndex 2 and ActualWidth 800 give a target of 1600. IsInScroll stays
			// true while an animation runs from 800 until it reaches 1600.
			var offset = SelectedIndex * ActualWidth;
			IsInScroll = Scroller.HorizontalOffset != offset;
		}

		#endregion Scroller

		#region Manipulation

		protected void AttachManipulationEvents()
		{
			// Earlier handlers are removed first, so repeated calls never stack duplicates.
			DetachManipulationEvents();

			// The nearest ancestor with manipulation enabled gets the handlers. If there is none,
			// this control enables manipulation on itself.
			parentManipulatorElement = this.FindRecursiveParent<FrameworkElement>(x => x.IsManipulationEnabled);
			if (parentManipulatorElement == null)
			{
				manipulatorContainer = this.FindRecursiveParent<Panel>();

				this.IsManipulationEnabled = true;
				this.ManipulationStarting += ControlManipulationStarting;
				this.ManipulationDelta += ControlManipulationDelta;
				this.ManipulationCompleted += ControlManipulationComplete;

				// Restores this control's state: handlers off and manipulation disabled again.
				this._DetachManipulationEvents = () =>
				{
					this.ManipulationStarting -= ControlManipulationStarting;
					this.ManipulationDelta -= ControlManipulationDelta;
					this.ManipulationCompleted -= ControlManipulationComplete;
					this.IsManipulationEnabled = false;
				};
				return;
			}

			manipulatorContainer = parentManipulatorElement.FindRecursiveParent<Panel>();

			EventHandler<ManipulationStartingEventArgs> startingManipulation = ControlManipulationStarting;
			// The handlers are registered on the ancestor's routed manipulation events through
			// InsertRouteEventHandler.
			parentManipulatorElement.InsertRouteEventHandler(ManipulationStartingEvent.Name, startingManipulation);

			EventHandler<ManipulationDeltaEventArgs> deltaManipulation = ControlManipulationDelta;
			parentManipulatorElement.InsertRouteEventHandler(ManipulationDeltaEvent.Name, deltaManipulation);

			EventHandler<ManipulationCompletedEventArgs> completeManipulation = ControlManipulationComplete;
			parentManipulatorElement.InsertRouteEventHandler(ManipulationCompletedEvent.Name, completeManipulation);

			// The closure captures the handler delegates so that exactly those are removed from
			// the ancestor later.
			this._DetachManipulationEvents = () =>
			{
				parentManipulatorElement.ManipulationStarting -= startingManipulation;
				parentManipulatorElement.ManipulationDelta -= deltaManipulation;
				parentManipulatorElement.ManipulationCompleted -= completeManipulation;
			};
		}

		protected void DetachManipulationEvents()
		{
			// This can be called when nothing is attached; the fields are cleared either way.
			if (_DetachManipulationEvents != null)
				_DetachManipulationEvents();

			_DetachManipulationEvents = null;

			parentManipulatorElement = null;
			manipulatorContainer = null;
		}

		private void ControlManipulationStarting(object sender, ManipulationStartingEventArgs e)
		{
			startManipulationDate = DateTime.Now;
			if (Scroller != null)
			{
				// While Browsable is on, a touch manipulation makes the scroller drag;
				// ControlManipulationComplete turns this off again.
				Scroller.ForceDrag = Browsable;
			}
		}

		private DateTime startManipulationDate;

		private void ControlManipulationComplete(object sender, ManipulationCompletedEventArgs e)
		{
			// Ends what the start of the manipulation began: the scroller stops dragging on touch.
			if (Scroller != null)
				Scroller.ForceDrag = false;
		}
		private void ControlManipulationDelta(object sender, ManipulationDeltaEventArgs e)
		{
			// Deltas matter only while the scroller is dragging.
			if ((Scroller?.IsDragging ?? false) == false)
				return;

			// Inertia is cut off while the scroller is dragging, so a flick does not keep moving
			// the ancestor after release; the drag's end picks the page (Scroller_IsDraggingChanged).
			if (e.IsInertial)
			{
				e.Complete();
				return;
			}
		}

		#endregion Manipulation

		#region Private Methods
		
		/// <summary>
		/// Событие изменения выбранной страницы со загрузки данных/
		/// </summary>
		/// <param name="e">Данные события.</param>
		private async void OnSelectedIndexChanged(DependencyPropertyChangedEventArgs e)
		{
			// Listeners are told and IsInScroll is updated for every change, including resets to
			// -1.
			if (SelectedIndexChanged != null)
				SelectedIndexChanged.Invoke(this, e);

			UpdateIsInScroll();

			var index = (int)e.NewValue;
			if (index < 0)
				return;

			// The previous selection's rendering is cancelled, so a quick run of page changes
			// renders only around the latest page.
			pageCTS?.TryCancel();
			pageCTS?.Dispose();
			pageCTS = new CancellationTokenSource();
			var token = pageCTS.Token;

			if (IsBusy)
			{
				// Waiting at Background priority lets work queued at higher priorities run first,
				// such as layout of the just-published pages. A newer selection made meanwhile
				// cancels this one.
				await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
				if (token.IsCancellationRequested)
					return;

				// A selection made during loading jumps to the page without animation.
				Scroller?.ScrollHorizontalTo(index * ActualWidth, 0, AnimationTransitions.SineEaseOut, 0);
			}
			else
			{
				// A user selection animates to the page, for example index 3 with ActualWidth 800
				// scrolls to 2400.
				Scroller?.ScrollHorizontalTo(index * ActualWidth, 0.5, AnimationTransitions.SineEaseOut, 0);
			}

			// Example: 5 pages give lastIndex 4. One page or no list gives 0, which skips the
			// next-page step.
			var lastIndex = (PagesList?.Count > 1) ? PagesList.Count - 1 : 0;
			if (PagesList == null || index >= PagesList.Count)
				return;

			// дозагружаем текущую
			var page = PagesList[index];
			if (string.IsNullOrEmpty(page.Url))
			{
				// The current page is rendered first, then its previous and next neighbours, one
				// after another.
				var url = await generateActionAsync?.Invoke(index, token);
				if (token.IsCancellationRequested)
					return;

				// The item is read again after the await, because the list may have been changed
				// while rendering ran.
				var currentPage = PagesList[index];
				// Replacing the item updates the bound page with the new URL, or with null if
				// rendering failed.
				PagesList[index] = new PageUrl(currentPage.Index, url, currentPage.Size);
			}

			// дозагружаем предыдущую
			if (index > 0)
			{
				// The previous page is prepared so that scrolling back shows it right away.
				var prevPage = PagesList[index - 1];
				if (string.IsNullOrEmpty(prevPage.Url))
				{
					var url = await generateActionAsync?.Invoke(index - 1, token);
					if (token.IsCancellationRequested)
						return;

					var currentPage = PagesList[index - 1];
					PagesList[index - 1] = new PageUrl(currentPage.Index, url, currentPage.Size);
				}
			}

			// дозагружаем следующую
			if (index < lastIndex)
			{
				// The next page is prepared so that scrolling forward shows it right away.
				var nextPage = PagesList[index + 1];
				if (string.IsNullOrEmpty(nextPage.Url))
				{
					var url = await generateActionAsync?.Invoke(index + 1, token);
					if (token.IsCancellationRequested)
						return;

					var currentPage = PagesList[index + 1];
					PagesList[index + 1] = new PageUrl(currentPage.Index, url, currentPage.Size);
				}
			}
		}

		#endregion Private Methods
	}
}
