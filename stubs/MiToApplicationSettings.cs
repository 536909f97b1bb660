namespace MiToTeam.MiToUtils
{
    /// <summary>
    /// Заглушка (stand-in) базового класса настроек из служебной библиотеки MiToUtils, которой здесь
    /// нет: только вызываемый конструктор.
    /// </summary>
    public class MiToApplicationSettings
    {
        public MiToApplicationSettings()
        {
        }
    }
}
