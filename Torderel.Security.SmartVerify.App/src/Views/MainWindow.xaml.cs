/*
 * Gives the window the main view model as its data context and, once the native window exists,
 * routes its messages to the host API service.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.SmartCard.Contract;
using Microsoft.Extensions.DependencyInjection;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Registered as a singleton, so this is the same main view model instance that every
            // other resolve returns.
            DataContext = App.ServiceProvider.GetRequiredService<IMainViewModel>();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The window handle first exists here; the hook passes each window message to WndProc,
            // and the same service receives the handle.
            if (PresentationSource.FromVisual(this) is HwndSource mainWindowHwndSource)
            {
                var siPaHostApi = App.ServiceProvider.GetRequiredService<ISiPaHostApi>();
                mainWindowHwndSource.AddHook(siPaHostApi.WndProc);
                siPaHostApi.SetWndHandlePtr(mainWindowHwndSource.Handle);
            }
        }
    }
}
