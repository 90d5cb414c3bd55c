/*
 * Starts the Windows Forms app, or runs only the localization tests when that flag is given. It
 * shows a splash until the main window appears and reports errors in message boxes.
 */
using System.Runtime.CompilerServices;

namespace TrackPixel
{
 static class Program
 {
  [STAThread]
  static void Main(string[]args)
  {
   L.Initialize(args);
   ApplicationConfiguration.Initialize();
   if(args.Contains("--localization-test"))
   {LocalizationTests.Run();return;}
   // Exceptions on the UI thread go to the handler below instead of ending the process.
   Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
   Application.ThreadException+=(_,e)=>LocalizedMessageBox.Show(e.Exception.Message,"TrackPixel V2 — Erreur");
   SplashHost? splash=null;
   try
   {
    splash=new SplashHost();
    // Updates install only after the main window's loop returns without throwing.
    RunApplication(args,splash);SoftwareUpdates.InstallAfterExit();
   }
   catch(Exception e)
   {splash?.Dispose();LocalizedMessageBox.Show(e.Message,"TrackPixel V2 — Démarrage impossible");Environment.ExitCode=1;}
   finally{splash?.Dispose();}
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  static void RunApplication(string[] args,SplashHost splash)
  {
   var window=new MainWindow(args,splash.Report);
   window.Shown+=(_,_)=>splash.Dispose();
   Application.Run(window);
  }
 }
}
