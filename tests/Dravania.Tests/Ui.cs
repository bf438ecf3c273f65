using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The windows share one display, the environment and App.MainWindow, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravania.Tests {
    internal static class Ui {
        // Mono's WindowsFormsSynchronizationContext posts to a control of the first thread that made one, so every
        // test runs on one UI thread, where awaits come back as in the program.
        private static readonly BlockingCollection<Action> tests = new BlockingCollection<Action>();
        static Ui() {
            var thread = new Thread(() => {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var test in tests.GetConsumingEnumerable()) test();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
        }
        /// <summary>Runs a test on the UI thread and closes the windows it opened.</summary>
        public static void Run(Action test) {
            Exception failure = null; var done = new ManualResetEventSlim();
            tests.Add(() => {
                try { test(); } catch (Exception ex) { failure = ex; }
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                done.Set();
            });
            done.Wait();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
        /// <summary>Pumps the window messages until done holds, for 30 seconds at the most.</summary>
        public static void Until(Func<bool> done) {
            for (var end = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
            Assert.True(done(), "waited 30 s in vain");
        }
        public static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }
        public static WebView2 Web(Control parent) { return All(parent).OfType<WebView2>().Single(); }
        /// <summary>What the WebView2 stand-in shows: the text of its page, or the address it went to.</summary>
        public static string Page(WebView2 web) { return web.Controls[0].Text; }
    }
}
