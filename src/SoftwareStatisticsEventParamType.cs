namespace StatService
{
    /// <summary>
    /// Тип выходного параметра события статистики.
    /// Имя элемента перечисления записывается в XML как значение атрибута <c>type</c>.
    /// </summary>
    public enum SoftwareStatisticsEventParamType
    {
        /// <summary> Служебный параметр без типа (атрибут <c>type</c> не записывается).</summary>
        None,
        /// <summary> Текстовый параметр.</summary>
        Text,
        /// <summary> Числовой параметр.</summary>
        Numeric,
        /// <summary> Лог.</summary>
        Log,
        /// <summary> Ошибка (исключение).</summary>
        Error
    }
}
