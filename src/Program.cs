using MyDataDocs.Core;

namespace MyDataDocs.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var services = AppServices.Create();
        // The stored key is confirmed by the licence server before the main window opens.
        services.License = Task.Run(() => new LicenseClient(services.Paths).LoadAsync(CancellationToken.None))
            .GetAwaiter().GetResult();
        if (!services.License.Ok)
        {
            using var form = new LicenseForm(services.Paths, services.License, true);
            form.ShowDialog();
            if (!form.Result.Ok) return;
            services.License = form.Result;
        }
        Application.Run(new MainForm(services));
    }
}
