using System;
using System.Net;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Web.Script.Serialization;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Numeric values let this compile on .NET 4.5; if the runtime rejects the combined value,
        // the fallback enables TLS 1.2 only, and failures are ignored.
        try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)(3072 | 12288); }
        catch { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        catch { } }
        // Closing the launcher window ends the application.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Run(new Launcher());
    }
}
