using skill.adept.bridge;

namespace skill.adept
{
    /// <summary>
    /// The module updater's start: the portal's module list goes to ModuleFacade, which downloads,
    /// extracts, records and hands over to runner.exe.
    /// </summary>
    class Updater
    {
        static void Main()
        {
            ModuleFacade.GetInstance().SetData(ApiFacade.GetInstance().StartData().Result.modules);
        }
    }
}
