/*
 * Gives the system print dialog a tiny borderless owner window, prints one image, then ends the
 * process. On first activation it loads the bitmap, subscribes to print task requests and shows
 * the print UI. It then awaits a TaskCompletionSource that the print task's Completed event
 * resolves. Paginate builds one white page with the image fitted to the imageable area, and the
 * preview and add-pages handlers both hand out that same element. The exit code is 0 after
 * completion and 4 on any exception.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Printing;
using Windows.Graphics.Printing;
using Windows.Storage;
using WinRT.Interop;

namespace Jalnodor.PrintHost;

public sealed partial class MainWindow : Window
{
    private readonly string _imagePath;
    private readonly int? _hostX;
    private readonly int? _hostY;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting activation handler from running cleanup
    /// and exit inline inside the Completed callback.
    /// </summary>
    private readonly TaskCompletionSource<PrintTaskCompletion> _printCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly PrintDocument _printDocument;
    private readonly IPrintDocumentSource _printDocumentSource;
    private PrintManager? _printManager;
    private PrintTask? _activePrintTask;
    private BitmapImage? _bitmap;
    private UIElement? _page;
    /// <summary>
    /// Activated fires again whenever the window regains focus, so this flag stops the print flow
    /// from starting twice.
    /// </summary>
    private bool _started;

    public MainWindow(string imagePath, int? hostX = null, int? hostY = null)
    {
        _imagePath = imagePath;
        _hostX = hostX;
        _hostY = hostY;
        InitializeComponent();
        _printDocument = new PrintDocument();
        _printDocumentSource = _printDocument.DocumentSource;
        _printDocument.Paginate += PrintDocument_Paginate;
        _printDocument.GetPreviewPage += PrintDocument_GetPreviewPage;
        _printDocument.AddPages += PrintDocument_AddPages;
        Activated += MainWindow_Activated;
    }

    private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        if (_started)
        {
            return;
        }
        _started = true;

        try
        {
            nint hwnd = WindowNative.GetWindowHandle(this);
            PrepareInvisibleHostWindow(hwnd);
            _bitmap = await LoadBitmapAsync(_imagePath);

            _printManager = PrintManagerInterop.GetForWindow(hwnd);
            _printManager.PrintTaskRequested += PrintManager_PrintTaskRequested;

            bool shown = await PrintManagerInterop.ShowPrintUIForWindowAsync(hwnd);
            if (!shown)
            {
                throw new InvalidOperationException("PRINT_UI_NOT_SHOWN");
            }

            // Every completion status, including canceled or failed, resumes here and leads to
            // exit code 0.
            await _printCompletion.Task;

            CleanupPrinting();
            Close();
            Environment.Exit(0);
        }
        catch
        {
            // Any exception, including the print UI not being shown, ends the process with exit
            // code 4.
            CleanupPrinting();
            Environment.Exit(4);
        }
    }

    private void PrepareInvisibleHostWindow(nint hwnd)
    {
        AppWindow appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));
        appWindow.IsShownInSwitchers = false;
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = false;
            presenter.IsMinimizable = false;
            presenter.IsMaximizable = false;
            presenter.SetBorderAndTitleBar(false, false);
        }

        // Both coordinates are needed. With only one given, the window goes to the off-screen
        // position instead.
        if (_hostX.HasValue && _hostY.HasValue)
        {
            appWindow.MoveAndResize(new Windows.Graphics.RectInt32(_hostX.Value, _hostY.Value, 1, 1));
            return;
        }

        appWindow.MoveAndResize(new Windows.Graphics.RectInt32(-32000, -32000, 1, 1));
    }

    private static async Task<BitmapImage> LoadBitmapAsync(string path)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        using Windows.Storage.Streams.IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read);
        var bitmap = new BitmapImage();
        await bitmap.SetSourceAsync(stream);
        return bitmap;
    }

    private void PrintManager_PrintTaskRequested(PrintManager sender, PrintTaskRequestedEventArgs args)
    {
        PrintTask task = args.Request.CreatePrintTask("Jalnodor", sourceArgs =>
        {
            sourceArgs.SetSource(_printDocumentSource);
        });
        _activePrintTask = task;
        task.Completed += PrintTask_Completed;

        // An exception from setting landscape orientation is swallowed, so the task keeps its
        // default options.
        try
        {
            task.Options.Orientation = PrintOrientation.Landscape;
        }
        catch
        {
        }
    }

    private void PrintTask_Completed(PrintTask sender, PrintTaskCompletedEventArgs args)
    {
        sender.Completed -= PrintTask_Completed;
        // The field is cleared only if it still points to this task, so a newer task is not lost.
        if (ReferenceEquals(_activePrintTask, sender))
        {
            _activePrintTask = null;
        }
        // TrySetResult ignores repeated completions, so only the first result counts.
        _printCompletion.TrySetResult(args.Completion);
    }

    private void PrintDocument_Paginate(object sender, PaginateEventArgs args)
    {
        if (_bitmap == null)
        {
            return;
        }

        PrintPageDescription page = args.PrintTaskOptions.GetPageDescription(0);
        Windows.Foundation.Size pageSize = page.PageSize;
        Windows.Foundation.Rect imageable = page.ImageableRect;
        var root = new Canvas
        {
            Width = pageSize.Width,
            Height = pageSize.Height,
            Background = new SolidColorBrush(Microsoft.UI.Colors.White)
        };

        int pixelWidth = Math.Max(1, _bitmap.PixelWidth);
        int pixelHeight = Math.Max(1, _bitmap.PixelHeight);
        double targetWidth = Math.Max(1.0, imageable.Width);
        double targetHeight = Math.Max(1.0, imageable.Height);
        // Uniform fit example: a 2000×1000 image in a 700×500 area gives scale min(0.35, 0.5) =
        // 0.35. The displayed size is 700×350, and the top offset is (500−350)/2 = 75 inside the
        // area.
        double scale = Math.Min(targetWidth / pixelWidth, targetHeight / pixelHeight);
        double displayWidth = Math.Max(1.0, pixelWidth * scale);
        double displayHeight = Math.Max(1.0, pixelHeight * scale);
        double left = Math.Max(0.0, imageable.X) + Math.Max(0.0, (targetWidth - displayWidth) / 2.0);
        double top = Math.Max(0.0, imageable.Y) + Math.Max(0.0, (targetHeight - displayHeight) / 2.0);

        var image = new Image
        {
            Source = _bitmap,
            Stretch = Stretch.Fill,
            Width = displayWidth,
            Height = displayHeight
        };
        Canvas.SetLeft(image, left);
        Canvas.SetTop(image, top);
        root.Children.Add(image);

        // Attaching the page to the window's PrintCanvas and laying it out at page size computes
        // its layout before preview or printing uses it.
        PrintCanvas.Children.Clear();
        PrintCanvas.Children.Add(root);
        root.Measure(pageSize);
        root.Arrange(new Windows.Foundation.Rect(0, 0, pageSize.Width, pageSize.Height));
        root.UpdateLayout();

        _page = root;
        _printDocument.SetPreviewPageCount(1, PreviewPageCountType.Final);
    }

    private void PrintDocument_GetPreviewPage(object sender, GetPreviewPageEventArgs args)
    {
        if (_page != null)
        {
            _printDocument.SetPreviewPage(args.PageNumber, _page);
        }
    }

    private void PrintDocument_AddPages(object sender, AddPagesEventArgs args)
    {
        if (_page != null)
        {
            // AddPagesComplete runs even when no page was built, which ends page submission for
            // the job.
            _printDocument.AddPage(_page);
        }

        _printDocument.AddPagesComplete();
    }

    /// <summary>
    /// Removes every handler this window subscribed, and also works when the print manager or task
    /// was never set.
    /// </summary>
    private void CleanupPrinting()
    {
        if (_activePrintTask != null)
        {
            _activePrintTask.Completed -= PrintTask_Completed;
            _activePrintTask = null;
        }

        if (_printManager != null)
        {
            _printManager.PrintTaskRequested -= PrintManager_PrintTaskRequested;
            _printManager = null;
        }

        _printDocument.Paginate -= PrintDocument_Paginate;
        _printDocument.GetPreviewPage -= PrintDocument_GetPreviewPage;
        _printDocument.AddPages -= PrintDocument_AddPages;
    }
}
