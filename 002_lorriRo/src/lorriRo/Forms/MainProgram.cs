/*
 * Starts the main window and holds an optional splash-close callback.
 */
namespace lorriRo.Forms
{
    public class MainProgram
    {
        /// <summary>
        /// OnWindowLoaded invokes this after initialization when it is non-null.
        /// </summary>
        public static System.Action CloseSplashMethod;

        public static void RunProgram() 
        {
            MainWindow2.StartApplication();
        }
    }
}
