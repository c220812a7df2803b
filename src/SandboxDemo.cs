/*
 * Records a demo video of the profile editor. It builds a sample job, shows it in a fixed-size
 * window, and starts ffmpeg reading raw frames from standard input. It then steps the editor's
 * scroll position from top to bottom. At each step it runs the queued UI work, renders the border
 * into a bitmap and writes the pixels to ffmpeg. Finally it closes the input, checks ffmpeg's exit
 * code, and always closes the window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace QuabeLio;

/// <summary>
/// The --sandbox-demo mode: records the profile editor scrolling from top to bottom into an MP4.
/// The frames are piped into the ffmpeg program on PATH, which does the encoding.
/// </summary>
internal static class SandboxDemo
{
    /// <summary>
    /// Even sizes, which the yuv420p output of the encoder needs.
    /// </summary>
    private const int FrameWidth = 1280;
    private const int FrameHeight = 720;
    private const int FramesPerSecond = 30;
    /// <summary>
    /// The loop includes both ends, so 150 steps give 151 frames, about 5 seconds at 30 fps.
    /// </summary>
    private const int ScrollSteps = 150;

    internal static void Run(string outputPath)
    {
        // Application.Current must exist: the editor looks its resources up there.
        var app = new App();
        app.InitializeComponent();
        ThemeApplier.ApplyEffectiveTheme();

        var job = new DortatecSyncPersistedJob(Guid.NewGuid())
        {
            DisplayName = "Photos to NAS",
            SourcePath = @"C:\Users\Demo\Pictures",
            DestinationPath = @"\\nas\backup\Pictures",
            ScheduleEnabled = true,
            ScheduleTimesText = "07:30\r\n19:00",
        }.ToRuntime();

        var editor = new SyncJobEditor { DataContext = job };
        // The border pins the rendered area to exactly the frame size passed to ffmpeg, so every
        // capture fills one frame.
        var frame = new Border { Width = FrameWidth, Height = FrameHeight, Child = editor };
        frame.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
        var window = new Window
        {
            Title = "IronSync — sandbox demo",
            Content = frame,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
        };
        window.SetResourceReference(Control.ForegroundProperty, "WindowForegroundBrush");
        window.Show();

        var ffmpegStart = new ProcessStartInfo("ffmpeg")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        // Input is raw bgra frames at the frame size and rate, read from "-" (standard input).
        // Output is converted to yuv420p. ArgumentList passes each item as one argument, so an
        // output path with spaces stays whole.
        foreach (var arg in new[]
                 {
                     "-y", "-loglevel", "error",
                     "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{FrameWidth}x{FrameHeight}", "-r", $"{FramesPerSecond}", "-i", "-",
                     "-pix_fmt", "yuv420p", outputPath,
                 })
        {
            ffmpegStart.ArgumentList.Add(arg);
        }

        try
        {
            // Quick settings are expanded and laid out before ScrollableHeight is read, so the
            // scroll range covers the expanded content.
            editor.SandboxSetQuickSettingsExpanded(true);
            RunPendingUiWork();

            using var ffmpeg = Process.Start(ffmpegStart)!;
            var ffmpegErrors = new StringBuilder();
            ffmpeg.ErrorDataReceived += (_, e) => ffmpegErrors.AppendLine(e.Data);
            // Reading the error output asynchronously keeps a full error pipe from stalling ffmpeg
            // while frames are being written.
            ffmpeg.BeginErrorReadLine();

            var bitmap = new RenderTargetBitmap(FrameWidth, FrameHeight, 96, 96, PixelFormats.Pbgra32);
            // Four bytes per pixel: 1280 × 720 × 4 = 3,686,400 bytes per frame, with a row stride
            // of 5,120.
            var pixels = new byte[FrameWidth * FrameHeight * 4];
            var scrollableHeight = editor.EditorScrollViewer.ScrollableHeight;
            for (var step = 0; step <= ScrollSteps; step++)
            {
                // Step 75 of 150 scrolls to half the scrollable height.
                editor.SandboxScrollTo(scrollableHeight * step / ScrollSteps);
                RunPendingUiWork();
                // Render draws over what the bitmap already holds, so clearing it keeps the
                // previous frame from showing through.
                bitmap.Clear();
                bitmap.Render(frame);
                bitmap.CopyPixels(pixels, FrameWidth * 4, 0);
                ffmpeg.StandardInput.BaseStream.Write(pixels);
            }

            // Closing the input tells ffmpeg the stream has ended, so it finishes the file and
            // exits; WaitForExit would otherwise wait forever.
            ffmpeg.StandardInput.Close();
            // Also waits until the error output has been read to its end.
            ffmpeg.WaitForExit();
            if (ffmpeg.ExitCode != 0)
            {
                Fail($"ffmpeg exited with code {ffmpeg.ExitCode}: {ffmpegErrors}", null);
                return;
            }

            Console.WriteLine("Demo video written to " + outputPath);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException)
        {
            // A Win32Exception comes from a failed start, and an IOException from the frame pipe
            // breaking.
            Fail("Could not encode the demo video: ffmpeg did not start or stopped taking frames (it must be installed and on PATH).", ex);
        }
        finally
        {
            // Runs on every path, including the early return after a failed encode.
            window.Close();
        }
    }

    /// <summary>
    /// Runs the layout, binding and loaded work queued on the UI thread, so the next frame shows it.
    /// </summary>
    private static void RunPendingUiWork() =>
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);

    private static void Fail(string message, Exception? ex)
    {
        Logger.Error("Sandbox demo: " + message, ex);
        Console.Error.WriteLine(message + (ex is null ? string.Empty : " " + ex.Message));
    }
}
