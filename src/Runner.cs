namespace skill.adept
{
    /// <summary>
    /// The add-on's start: the client runs runner.exe with its connection string as first argument.
    /// </summary>
    class Runner
    {
        [System.STAThread]
        static void Main(string[] args)
        {
            SapB1.GetInstance().Connect(args.Length > 0 ? args[0] : "");
            new Main().Run();
            System.Windows.Forms.Application.Run();
        }
    }
}
