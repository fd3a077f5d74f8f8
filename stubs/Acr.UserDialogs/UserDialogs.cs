// Stand-in for Acr.UserDialogs: a console version of the dialogs the EBike app shows. Alerts, toasts, loading and
// progress dialogs print one line each (from any thread); ConfirmAsync prints the question and reads the answer as one
// line of standard input ("y"/"yes" or the OK text: true; anything else or end of input: false).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public enum MaskType { Black, Gradient }

    public class ConfirmConfig
    {
        public string Message { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
    }

    public class ProgressDialogConfig
    {
        public string Title { get; set; }
        public string CancelText { get; set; }
        public bool IsDeterministic { get; set; }
        public Action OnCancel { get; set; } // kept; nobody presses cancel on the console
    }

    public interface IProgressDialog : IDisposable
    {
        void Show();
        void Hide();
    }

    public interface IUserDialogs
    {
        IDisposable Alert(string message, string title = null, string okText = null);
        Task AlertAsync(string message, string title = null, string okText = null);
        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null);
        Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null);
        /// <summary>
        /// The maskType argument is ignored here. Acr.UserDialogs uses it to choose the mask drawn
        /// behind the loading dialog.
        /// </summary>
        void ShowLoading(string title = null, MaskType? maskType = null);
        void HideLoading();
        IProgressDialog Loading(string title = null);
        IProgressDialog Progress(ProgressDialogConfig config);
        IDisposable Toast(string title, TimeSpan? dismissTimer = null);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; } = new ConsoleDialogs();
    }

    class ConsoleDialogs : IUserDialogs
    {
        static readonly object gate = new object();
        static Task<string> pendingLine; // a line being read that no question has taken yet
        IProgressDialog loading;

        internal static void Print(string kind, string title, string message = null)
        {
            var text = string.IsNullOrEmpty(title) ? message : string.IsNullOrEmpty(message) ? title : title + ": " + message;
            Console.WriteLine($"[{kind}] {OneLine(text)}");
        }

        static string OneLine(string text) => (text ?? "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();

        /// <summary>
        /// The okText argument is ignored here, while Acr.UserDialogs shows it on the alert's
        /// button.
        /// </summary>
        public IDisposable Alert(string message, string title = null, string okText = null)
        {
            Print("alert", title, message);
            return new Closed();
        }

        public Task AlertAsync(string message, string title = null, string okText = null)
        {
            Print("alert", title, message);
            return Task.CompletedTask;
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
            => Ask(title, message, okText, cancelText, cancelToken ?? CancellationToken.None);

        public Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null)
            => Ask(null, config.Message, config.OkText, config.CancelText, cancelToken ?? CancellationToken.None);

        async Task<bool> Ask(string title, string message, string okText, string cancelText, CancellationToken cancelToken)
        {
            Print("confirm", title, $"{OneLine(message)} [{okText ?? "yes"}/{cancelText ?? "no"}]");
            Task<string> read;
            lock (gate)
                read = pendingLine ??= Task.Run(() => Console.In.ReadLine());
            await Task.WhenAny(read, Task.Delay(Timeout.Infinite, cancelToken)).ConfigureAwait(false);
            if (!read.IsCompleted)
                throw new OperationCanceledException(cancelToken); // the line still being read goes to the next question
            lock (gate)
                if (pendingLine == read)
                    pendingLine = null;
            var answer = (await read.ConfigureAwait(false))?.Trim();
            return answer != null && (answer.Equals("y", StringComparison.OrdinalIgnoreCase) || answer.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(okText) && answer.Equals(okText.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        public void ShowLoading(string title = null, MaskType? maskType = null)
        {
            var dialog = new ProgressDialog("loading", title, true);
            lock (gate)
            {
                loading?.Dispose();
                loading = dialog;
            }
        }

        public void HideLoading()
        {
            IProgressDialog dialog;
            lock (gate)
            {
                dialog = loading;
                loading = null;
            }
            dialog?.Dispose();
        }

        public IProgressDialog Loading(string title = null) => new ProgressDialog("loading", title, true);

        /// <summary>
        /// IsDeterministic, CancelText and OnCancel are ignored here, so no percentage and no
        /// cancel button appear. Acr.UserDialogs shows both in its progress dialog.
        /// </summary>
        public IProgressDialog Progress(ProgressDialogConfig config) => new ProgressDialog("progress", config.Title, true);

        /// <summary>
        /// The dismissTimer argument is ignored here. Acr.UserDialogs hides the toast once that
        /// time has passed, and this stub prints one line with nothing to hide.
        /// </summary>
        public IDisposable Toast(string title, TimeSpan? dismissTimer = null)
        {
            Print("toast", title);
            return new Closed();
        }
    }

    // A dialog on the console: prints when it is shown and when it goes away; Hide and Dispose may come in any number.
    class ProgressDialog : IProgressDialog
    {
        readonly string kind, title;
        bool showing;

        public ProgressDialog(string kind, string title, bool show)
        {
            this.kind = kind;
            this.title = title;
            if (show)
                Show();
        }

        public void Show()
        {
            lock (this)
            {
                if (showing)
                    return;
                showing = true;
            }
            ConsoleDialogs.Print(kind, title);
        }

        public void Hide()
        {
            lock (this)
            {
                if (!showing)
                    return;
                showing = false;
            }
            ConsoleDialogs.Print(kind, "done", title);
        }

        public void Dispose() => Hide();
    }

    // What Alert and Toast return: a console line has nothing to close.
    class Closed : IDisposable
    {
        public void Dispose() { }
    }
}
