#pragma warning disable 1591

namespace KSeeM1 {
    
    
    /// <summary>
    /// App
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public partial class App : System.Windows.Application {
        
        /// <summary>
        /// Handle Unhandled Application Errors in WPF
        /// </summary>
        private void AppDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            //Handle the error and display a message to the user
            e.Handled = true;
            string strErrorMessage = string.Format("An application error occurred.\n{0}\n\nDo you want to continue?",
                                        e.Exception.Message +
                                        (e.Exception.InnerException != null ? "\n" +
                                        e.Exception.InnerException.Message : null) +
                                        e.Exception.StackTrace);

            if( System.Windows.MessageBox.Show(strErrorMessage, "Application Error", System.Windows.MessageBoxButton.YesNo,
                                     System.Windows.MessageBoxImage.Error) == System.Windows.MessageBoxResult.No ) {
                    System.Windows.Application.Current.Shutdown();
            }
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            
            #line 5 "..\..\App.xaml"
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(this.AppDispatcherUnhandledException);
            
            #line default
            #line hidden
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static void Main() {
            KSeeM1.App app = new KSeeM1.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

#pragma warning restore 1591
