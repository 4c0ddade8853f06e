/*
 * Sets up the phone application: the constructor hooks the unhandled-exception handler, builds the
 * root frame and its navigation handlers, applies the resource language, and fills a
 * MIME-type-to-extension table. A BackupRestoreManager is fetched on every launch or reactivation
 * and exposed through BackupManager. On deactivation or closing, the start tile title is refreshed
 * from its HasSDCard value and the display request is released. Folder picker continuation
 * arguments arriving through ContractActivated are kept on folderPickerContinuationArgs for other
 * code to read. The root frame becomes the visual root only after its first navigation, and a
 * reset navigation empties the back stack on the next new or refresh navigation.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using OEMSDBackupRestore.Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;

using Windows.ApplicationModel.Activation;
using Windows.Storage;
namespace OEMSDBackupRestore
{
    public partial class App : Application
    {
        /// <summary>
        /// Set by Application_ContractActivated when a folder picker resumes the app; it stays null
        /// until then and keeps its last value when other activation kinds arrive.
        /// </summary>
        public FolderPickerContinuationEventArgs folderPickerContinuationArgs { get; set; }
        /// <summary>
        /// Null until Application_Launching or Application_Activated runs, and UpdateTile reads it,
        /// so the tile update depends on one of those having happened first.
        /// </summary>
        public BackupRestoreManager BackupManager { get; private set; }
        /// <summary>
        /// Keys are MIME types and values are file extensions with a leading dot; several keys
        /// share an extension, such as both AAC types mapping to ".aac".
        /// </summary>
        public Dictionary<string, string> MimeTypes { get; private set; }
        public static PhoneApplicationFrame RootFrame { get; private set; }
        /// <summary>
        /// Guards InitializePhoneApplication so the frame and its handlers are created once only.
        /// </summary>
        private bool phoneApplicationInitialized = false;

        internal static Guid AppKey = new Guid("00000000-0000-0000-0000-000000000001");
        internal static Guid AppIV = new Guid("00000000-0000-0000-0000-000000000002");
        // 构造函数
        public App()
        {
            // 未处理的异常处理程序
            UnhandledException += Application_UnhandledException;

            // 标准 Silverlight 初始化
            InitializeComponent();

            // 特定于手机的初始化
            InitializePhoneApplication();

            // 语言显示初始化
            InitializeLanguage();

            // 在调试模式中显示图形分析信息。
            if (Debugger.IsAttached)
            {
                // 显示当前帧速率计数器
                 Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // 通过将 PhoneApplicationService Idle 属性设置为 Disabled，
                // 可禁用应用程序空闲检测模式来防止应用程序进入空闲状态。
                // 注意: 在调试模式中使用此设置禁用
                // 如本例所示，该应用程序将无法进入空闲状态并禁用该应用程序
                // UserIdleDetected 事件
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
            // Dictionary.Add throws on a repeated key, so each MIME type may appear only once in
            // this list, although extensions may repeat.
            MimeTypes = new Dictionary<string, string>();
            MimeTypes.Add("audio/amr", ".amr");
            MimeTypes.Add("audio/x-ms-wma", ".wma");
            MimeTypes.Add("audio/3gpp", ".3gp");
            MimeTypes.Add("audio/3gpp2", ".3g2");
            MimeTypes.Add("audio/aac", ".aac");
            MimeTypes.Add("audio/aacp", ".aac");
            MimeTypes.Add("audio/x-m4a", ".m4a");
            MimeTypes.Add("audio/x-m4r", ".m4r");
            MimeTypes.Add("audio/mp3", ".mp3");
            MimeTypes.Add("audio/mp4", ".mp4");
            MimeTypes.Add("audio/vnd.wave", ".vnd.wav");
            MimeTypes.Add("image/bmp", ".bmp");
            MimeTypes.Add("image/gif", ".gif");
            MimeTypes.Add("image/hdp", ".hdp");
            MimeTypes.Add("image/jpeg", ".jpg");
            MimeTypes.Add("image/png", ".png");
            MimeTypes.Add("image/tiff", ".tiff");
            MimeTypes.Add("image/wdp", ".wdp");
            MimeTypes.Add("video/mp4", ".mp4");
            MimeTypes.Add("video/3gpp2", ".3g2");
            MimeTypes.Add("video/3gpp", ".3gp");
            MimeTypes.Add("video/quicktime", ".mov");
            MimeTypes.Add("video/x-m4v", ".m4v");
            MimeTypes.Add("video/x-ms-wmv", ".wmv");
            MimeTypes.Add("text/x-vcard", ".vcf");
            MimeTypes.Add("application/smil", ".smil");
            MimeTypes.Add("text/plain", ".txt");
        }
        
        private void Application_ContractActivated(object sender, IActivatedEventArgs e)
        {
            // The cast yields null for any other activation kind, which is then ignored.
            FolderPickerContinuationEventArgs folderPickerArgs = e as FolderPickerContinuationEventArgs;
            if (folderPickerArgs != null)
            {
                folderPickerContinuationArgs = folderPickerArgs;
            }
        }

        // 启动应用程序时执行的代码(例如，从“开始”菜单)
        // 此代码在应用程序重新激活时将不执行
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            // Runs only on a fresh start; the reactivation path below fetches the manager again,
            // so BackupManager is set on both entry paths.
            BackupManager = BackupRestoreManager.GetDefault();
        }

        // 激活应用程序(置于前台)时执行的代码
        // 此代码在首次启动应用程序时不执行
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Fetched again here because Application_Launching is not raised when the app returns
            // to the foreground.
            BackupManager = BackupRestoreManager.GetDefault();
        }

        // 停用应用程序(发送到后台)时执行的代码
        // 此代码在应用程序关闭时不执行
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // The tile is refreshed as the app leaves the foreground, so its title reflects the SD
            // card state at that moment.
            UpdateTile();
            // Releasing the display request lets the screen time out normally once the app is no
            // longer in front.
            DisplayHelper.releaseDisplayRequest();
        }

        // 应用程序关闭(例如，用户点击“后退”)时执行的代码
        // 此代码在应用程序停用时不执行
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            UpdateTile();
            DisplayHelper.releaseDisplayRequest();
        }

        // 导航到某个页面失败时执行的代码
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        /// <summary>
        /// With no debugger attached the handler does nothing and leaves e.Handled unset.
        /// </summary>
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }
        #region 电话应用程序初始化

        // 请勿向此方法中添加任何其他代码
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // 创建框架，但先不将它设置为 RootVisual；这允许初始
            // 屏幕保持活动状态，直到准备呈现应用程序。
            RootFrame = new PhoneApplicationFrame();
            // This handler removes itself after the first navigation, so RootVisual is assigned
            // exactly once.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // 处理导航故障
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // 处理重置请求，以清除返回堆栈
            RootFrame.Navigated += CheckForResetNavigation;
            // Subscribed here so continuation arguments are captured whenever the app is resumed
            // after a picker contract.
            Microsoft.Phone.Shell.PhoneApplicationService.Current.ContractActivated += Application_ContractActivated;
            // 确保我们不会再次初始化
            phoneApplicationInitialized = true;
        }

        // 请勿向此方法中添加任何其他代码
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // 设置根视觉效果以允许应用程序呈现
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // 删除此处理程序，因为不再需要它
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        /// <summary>
        /// Only sets up the back-stack clear; the clearing itself happens on the navigation after
        /// the reset.
        /// </summary>
        private void CheckForResetNavigation(object sender, NavigationEventArgs e)
        {
            // 如果应用程序已收到“重置”导航，则需要检查
            // 在下一次导航时清除页面堆栈。
            // 如果堆栈不被清除，用户最后将会导航回
            // 到一个陈旧的页面，该页面所处的应用程序状态与之前不同。
            if (e.NavigationMode == NavigationMode.Reset)
                RootFrame.Navigated += ClearBackStackAfterReset;
        }

        /// <summary>
        /// Unsubscribes before checking the mode, so a back navigation after a reset cancels the
        /// clear rather than waiting for a later one.
        /// </summary>
        private void ClearBackStackAfterReset(object sender, NavigationEventArgs e)
        {
            // 取消注册该事件，以便不会被多次调用
            RootFrame.Navigated -= ClearBackStackAfterReset;

            // 仅针对“新建”(前进)和“刷新”导航清除堆栈
            if (e.NavigationMode != NavigationMode.New && e.NavigationMode != NavigationMode.Refresh)
                return;

            // 为保持一致的用户体验，清除所有页面
            while (RootFrame.RemoveBackEntry() != null) {
                // RemoveBackEntry returns null once the stack is empty, which ends the loop.
                ; // 不执行任何操作
            }
        }
        #endregion
        // 初始化应用程序字体和 RTL(从右到左)语言支持的代码
        private void InitializeLanguage()
        {
            
            try { 
                // 通过设置应用程序的根框架的 Language 和 FlowDirection 属性，
                // 为每个元素正确映射字体和空格。
                RootFrame.Language = XmlLanguage.GetLanguage(AppResources.ResourceLanguage);
                // Enum.Parse throws if the resource string is not a FlowDirection name, which
                // sends control to the catch below.
                RootFrame.FlowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection);
            }
            catch
            {
                // 如果尝试显示某种语言的上下文时出现异常，则会出现
                // ，因此我们可以与语言小组联系，并讨论具体详细信息。请注意可能需要将异常捕获转变
                // 为更复杂的一套

                // 如果在此显示框架的 RightToLeft 语言，则将抛出一个可捕获的异常。
                // 为防止代码过早失败，请验证当前区域性应受支持
                // 且它的字体基于 ApplicationResourcesStrings.resx 中的当前区域性项为有效值。
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    // 出现不支持该语言的情况。请向在 ApplicationResourcesStrings.resx 中进行的区域性特定修改添加相应更改。
                    System.Diagnostics.Debugger.Break();
                }

                
                // Rethrowing lets the failure escape the App constructor instead of running with a
                // half-set language.
                throw;
            }
        }

        /// <summary>
        /// Writes a tile title that says whether an SD card is present, updating the existing tile
        /// or creating one if none is found.
        /// </summary>
        private void UpdateTile()
        {
            var tileData = new Microsoft.Phone.Shell.StandardTileData();
            tileData.Title = (Application.Current as App).BackupManager.HasSDCard ? "backup contacts and messages to SD card" : "no SD card found";
            // The first entry of ActiveTiles is the app's primary tile, so this updates that tile
            // when it is present.
            Microsoft.Phone.Shell.ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault();
            if (tile != null)
            {
                tile.Update(tileData);
            }
            else
            {
                // Reached only when ActiveTiles has no entries; the new tile points at the main
                // page with the same title data.
                Microsoft.Phone.Shell.ShellTile.Create(new Uri("/MainPage.xaml"), tileData);
            }
        }
    }
}
