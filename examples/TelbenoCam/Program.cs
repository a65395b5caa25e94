// Plays Android's part for Telbeno Cam on the stand-ins: starts MainActivity as the system does, grants its permissions as the
// user does, and lets a user choose on MainPage (Camera or Viewer, Google or Dropbox, Start) by arguments or typed commands.
using System;
using System.Linq;
using System.Threading;
using Android;
using Android.App;
using Android.Content.PM;
using valrevan.WebCam.Droid;
using Xamarin.Forms;

namespace TelbenoCam
{
    static class Program
    {
        static readonly Instrumentation system = new Instrumentation();
        static string shown;

        static int Main(string[] args)
        {
            Console.WriteLine("Commands: camera | viewer | google | dropbox | start | quit");
            PackageManager.Grant(Manifest.Permission.Camera, Manifest.Permission.RecordAudio, Manifest.Permission.WriteExternalStorage, Manifest.Permission.ReadExternalStorage);

            var activity = new MainActivity();
            system.CallActivityOnCreate(activity, null);
            system.CallActivityOnStart(activity);
            system.CallActivityOnResume(activity);
            WaitForPage(3000);

            var commands = args.Length > 0 ? args : ReadCommands();
            foreach (var command in commands.Select(c => c.Trim().ToLowerInvariant()).Where(c => c != ""))
            {
                if (command == "quit")
                    break;
                if (!Choose(command))
                    Console.WriteLine("Unknown command: " + command);
                WaitForPage(3000);
            }

            system.CallActivityOnPause(activity);
            system.CallActivityOnStop(activity);
            Environment.Exit(0);
            return 0;
        }

        static System.Collections.Generic.IEnumerable<string> ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                yield return line;
        }

        /// <summary>Taps, on the main thread, what the user taps on MainPage for the command.</summary>
        static bool Choose(string command)
        {
            var known = true;
            system.RunOnMainSync(() =>
            {
                var page = valrevan.WebCam.App.Instance.mainPage;
                switch (command)
                {
                    case "camera": Tap(page.FindByName<View>("lblCamera")); break;
                    case "viewer": Tap(page.FindByName<View>("lblViewer")); break;
                    case "google": Tap(page.FindByName<View>("optGoogle")); break;
                    case "dropbox": Tap(page.FindByName<View>("optDropBox")); break;
                    case "start": ((IButtonController)page.FindByName<Button>("btnStart")).SendClicked(); break;
                    default: known = false; break;
                }
            });
            return known;
        }

        static void Tap(View view)
        {
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                tap.SendTapped(view);
        }

        /// <summary>Prints the page that is up (and MainPage's mode) each time it changes during the next ms, and at least once.</summary>
        static void WaitForPage(int ms)
        {
            var printed = false;
            for (var waited = 0; waited <= ms; waited += 100)
            {
                string now = null;
                system.RunOnMainSync(() =>
                {
                    var page = (Xamarin.Forms.Application.Current?.MainPage as NavigationPage)?.CurrentPage;
                    now = page is valrevan.WebCam.MainPage main ? "MainPage (" + main.LoginWaitModus + ")" : page?.GetType().Name;
                });
                if (now != shown || (!printed && waited == ms))
                {
                    Console.WriteLine("Page: " + ((shown = now) ?? "none"));
                    printed = true;
                }
                Thread.Sleep(100);
            }
        }
    }
}
