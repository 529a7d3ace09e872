namespace Valbevel.RalraVia.VMProxy;

/// <summary>
/// Null error text is stored as empty, so IsValid is true for both null and "" and ErrorInfo is
/// never null for bindings.
/// </summary>
public class NormReadOnlyProperty(string name, string? value, string? errorInfo = null)
{
    /// <summary>
    /// Имя
    /// </summary>
    public string Name { get; private set; } = name;
    /// <summary>
    /// Значение
    /// </summary>
    public string? Value { get; private set; } = value;

    /// <summary>
    /// Значение верно (нет текста ошибки)
    /// </summary>
    public bool IsValid => string.IsNullOrEmpty(ErrorInfo);
    /// <summary>
    /// (Если есть ошибка) Текст ошибки
    /// </summary>
    public string ErrorInfo { get; private set; } = errorInfo ?? string.Empty;
}
