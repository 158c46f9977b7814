namespace Selmeza.Core;

/// <summary>
/// Version numbers reported with saved games and rules.
/// </summary>
public static class Versions
{
    /// <summary>Схема сохранений: сменить при ломающем изменении формата.</summary>
    public const int Schema = 1;

    /// <summary>Версия правил.</summary>
    public const int Rules = 4;

    /// <summary>Версия реализации.</summary>
    public const string Implementation = "0.1.0";
}
