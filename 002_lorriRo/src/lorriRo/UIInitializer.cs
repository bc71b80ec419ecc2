/*
 * Provides a static entry point that hands user-interface setup to
 * Globals.InitializeUserInterface.
 */
namespace lorriRo {
    
    public static class UIInitializer {
        public static void Init() {
            Globals.InitializeUserInterface();
        }
    }
    
}
