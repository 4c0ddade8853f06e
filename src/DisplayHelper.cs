using System;
using Windows.System.Display;

namespace OEMSDBackupRestore
{
    class DisplayHelper
    {
        /// <summary>
        /// One request object is shared by all callers and created lazily on first use.
        /// </summary>
        private static DisplayRequest g_DisplayRequest = null;

        /// <summary>
        /// Prevent the display from dimming or going to sleep while in this activity.
        /// </summary>
        public static void activateDisplayRequest()
        {
            // https://msdn.microsoft.com/en-gb/library/windows/apps/windows.system.display.displayrequest.aspx#RequestActive
            // In Windows Phone 8.1, each app has only one DisplayRequest which it can use in the phone UX. 
            // If RequestActive is called more than once, each subsequent call does nothing as compared to 
            // Windows 8.1, where it increments a request count.
            //
            // This also means that in Windows Phone 8.1, it is not necessary to call RequestRelease to release 
            // the request which "will fall off the stack if the app is suspended" & also immaterial of how 
            // many times RequestRelease is called.

            try
            {
                // Failures are swallowed so that not being able to keep the screen on never stops
                // a backup or restore.
                if (g_DisplayRequest == null)
                {
                    g_DisplayRequest = new DisplayRequest();
                }
            }
            catch (Exception e)
            { }

            if (g_DisplayRequest != null)
            {
                try
                {
                    g_DisplayRequest.RequestActive();
                }
                catch (Exception e)
                { }
            }
        }

        /// <summary>
        /// Let the display resume its normal behavior (will dim after some time)
        /// </summary>
        public static void releaseDisplayRequest()
        {
            // If no request was ever created there is nothing to release, and the call does
            // nothing.
            if (g_DisplayRequest != null)
            {
                try
                {
                    g_DisplayRequest.RequestRelease();
                }
                catch (Exception e)
                { }
            }
        }
    }
}
