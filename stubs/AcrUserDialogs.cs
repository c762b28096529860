// Stand-in for Acr.UserDialogs: alerts go to Xamarin.Forms' own DisplayAlert, so the platform answers
// them; toasts, error/success notices and progress dialogs are printed as one line on standard output.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; } = new FormsUserDialogs();
    }

    public interface IUserDialogs
    {
        void Alert(string message, string title, string okText);
        Task AlertAsync(string message, string title, string okText);
        Task<bool> ConfirmAsync(string message, string title, string okText, string cancelText);
        void Toast(string message);
        void ShowError(string message, int timeoutMillis = 2000);
        void ShowSuccess(string message, int timeoutMillis = 2000);
        IProgressDialog Progress(ProgressDialogConfig config);
    }

    public interface IProgressDialog : IDisposable
    {
        void Show();
    }

    public class ProgressDialogConfig
    {
        public string Title { get; set; }
        public string CancelText { get; set; }
        public bool IsDeterministic { get; set; }
        public Action OnCancel { get; set; }
    }

    sealed class FormsUserDialogs : IUserDialogs
    {
        public void Alert(string message, string title, string okText) => _ = AlertAsync(message, title, okText);

        public Task AlertAsync(string message, string title, string okText) =>
            Application.Current.MainPage.DisplayAlert(title, message, okText);

        public Task<bool> ConfirmAsync(string message, string title, string okText, string cancelText) =>
            Application.Current.MainPage.DisplayAlert(title, message, okText, cancelText);

        public void Toast(string message) => Console.WriteLine("[toast] " + message);

        public void ShowError(string message, int timeoutMillis = 2000) => Console.WriteLine("[error] " + message);

        public void ShowSuccess(string message, int timeoutMillis = 2000) => Console.WriteLine("[success] " + message);

        public IProgressDialog Progress(ProgressDialogConfig config) => new ConsoleProgressDialog(config);
    }

    sealed class ConsoleProgressDialog : IProgressDialog
    {
        readonly ProgressDialogConfig config;

        public ConsoleProgressDialog(ProgressDialogConfig config)
        {
            this.config = config;
        }

        public void Show() => Console.WriteLine("[progress] " + config.Title?.TrimEnd());

        public void Dispose() { }
    }
}
