/*
 * A sandbox-demo switch as the first argument runs the demo and exits without starting the
 * application; any other start creates and runs the application.
 */
namespace QuabeLio;

internal static class Program
{
    [System.STAThread]
    private static void Main(string[] args)
    {
        if (args.Length > 0 && (string.Equals(args[0], "--sandbox-demo", StringComparison.OrdinalIgnoreCase) || string.Equals(args[0], "/sandbox-demo", StringComparison.OrdinalIgnoreCase)))
        {
            // A non-blank second argument is the output path; otherwise a file in the temp folder
            // is used.
            var out1 = args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])
                ? args[1]
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ironsync-demo.mp4");
            SandboxDemo.Run(out1);

            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
