namespace ExplorerLauncher.exe
{
    class Program
    {

        static void Main(string[] args)
        {
            // The path has no drive letter, so it resolves on the current drive, and Main exits
            // without waiting for Explorer.
            System.Diagnostics.Process.Start(@"\windows\explorer.exe","");
        }
    }   
}
