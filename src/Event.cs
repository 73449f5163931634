using System;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Threading;
using System.Xml;
using System.Runtime.InteropServices;

namespace StatService
{
#region Events
    /// <summary>
    /// ОБЪЕКТ СОБЫТИЯ СТАТИСТИКИ.
    /// Событие статистики представляет из себя: 
    /// <list type="bullet" >
    /// <item><description> имя (Name),</description></item>
    /// <item><description> время события (EventTime),</description></item>
    /// <item><description> порядковый номер события (Order),</description></item>
    /// <item><description> необязательное текстовое значение (Value),</description></item>
    /// <item><description> список дополнительных параметров (ParamList). Параметры могут иметь различный тип (текстовые, числовые, логи, ошибки)</description></item>
    /// </list>
    /// </summary>
    public class SoftwareStatisticsEvent
    {
        /// <summary> Тег окружения</summary>
        internal const string TagPackage = "package";
        /// <summary> Тег собятий</summary>
        internal const string TagEvent = "event";
        /// <summary> Тег параметров</summary>
        internal const string TagParam = "param";

        /// <summary> Атрибут ключа пака</summary>
        internal const string AttrProductKey = "product";
        /// <summary> Атрибут ключа хранилища параметров текущей установки </summary>
        internal const string AttrInstallationKey = "installation";
        /// <summary> Атрибут ключа хранилища параметров текущего запуска</summary>
        internal const string AttrExecutionKey = "execution";

        /// <summary> Атрибут времени </summary>
        internal const string AttrDateTime = "dt";
        /// <summary> Атрибут условного порядка </summary>
        internal const string AttrOrder= "ord";
        /// <summary> Атрибут имени </summary>
        internal const string AttrName = "name";
        /// <summary>Атрибут типа <c>type</c>.</summary>
        internal const string AttrType = "type";
        /// <summary>Атрибут значения <c>value</c>.</summary>
        internal const string AttrValue = "value";

        /// <summary>
        /// Имя программного события статистики "Запуск приложения".
        /// </summary>
        internal const string AppStartName = "app-start";
        /// <summary>
        /// Имя программного события статистики "Нормальное завершение приложения".
        /// </summary>
        internal const string AppFinishName = "app-finish";
        /// <summary>
        /// Имя программного события статистики "Экстренное завершение приложения".
        /// </summary>
        internal const string AppFailureName = "app-failure";
        /// <summary>
        /// Имя программного события "Активация окна". 
        /// </summary>
        internal const string WindowActivationName = "window-activation";
        /// <summary>
        /// Имя программного события "Деактивация окна". 
        /// </summary>
        internal const string WindowDeactivationName = "window-deactivation";

        /// <summary>
        /// Имя выходного параметра события "Заголовок окна".
        /// </summary>
        internal const string ParamWindowCaption = "window-caption";
        /// <summary>
        /// Имя выходного параметра события "Заголовок родительского окна".
        /// </summary>
        internal const string ParamParentWindowCaption = "parent-window-caption";
        /// <summary>
        /// Имя выходного параметра события "Ширина окна".
        /// </summary>
        internal const string ParamWindowWidth = "window-width";
        /// <summary>
        /// Имя выходного параметра события "Высота окна".
        /// </summary>
        internal const string ParamWindowHeight = "window-height";
        /// <summary>
        /// Имя выходного параметра события "Координата X курсора".
        /// </summary>
        internal const string ParamMouseCursorX = "mouse-cursorX";
        /// <summary>
        /// Имя выходного параметра события "Координата Y курсора".
        /// </summary>
        internal const string ParamMouseCursorY = "mouse-cursorY";
        /// <summary>
        /// Пользовательское событие статистики "Деинсталляция".
        /// </summary>
        internal const string UninstallName = "uninstall";

        /// <summary>
        /// Выходной счетчик событий.
        /// </summary>
        private static int ms_StatEventNumber;

        /// <summary>
        /// Имя события статистики.
        /// </summary>
        private string m_Name;
        /// <summary>
        /// Флаг инициализации события.
        /// </summary>
        private bool m_Initialized;
        /// <summary>
        /// Коллекция выходных параметров события (имя и значение).
        /// </summary>
        private readonly Collection<SoftwareStatisticsEventParam> m_ParamList;
        /// <summary>
        /// Корневой контейнер только для чтения для коллекции выходных параметров события (имя и значение).
        /// </summary>
        private readonly ReadOnlyCollection<SoftwareStatisticsEventParam> m_ReadOnlyParamList;
        #region Свойства
        /// <summary>
        /// Возвращает или задает порядковый номер события.
        /// </summary>
        public int Order { get; private set; }
        /// <summary>
        /// Возвращает или задает выходное текстовое значение события.
        /// Может быть <see langword="null"/>.
        /// </summary>
        public string Value { get; protected set; }
        /// <summary>
        /// Возвращает или задает время возникновения события.
        /// </summary>
        public DateTime EventTime { get; private set; }
        /// <summary>
        /// Инициализация класса.
        /// </summary>
        public SoftwareStatisticsEvent()
        {
            // The read-only wrapper is a view over this same list, so parameters added later show
            // up through ParamList, while outside callers cannot add or remove any.
            m_ParamList = new Collection<SoftwareStatisticsEventParam>();
            m_ReadOnlyParamList = new ReadOnlyCollection<SoftwareStatisticsEventParam>(m_ParamList);
        }
        /// <summary>
        /// Создает экземпляр события.
        /// </summary>
        /// <param name="name">
        /// Имя события. 
        /// Не может быть <see langword="null"/>.
        /// </param>
        /// <param name="eventTime">
        /// Время события. Обязательный параметр.
        /// </param>
        /// <param name="order">
        /// Порядок, в котором события должны быть записаны в итоговый XML файл. 
        /// Параметр может быть <see langword="null"/>. В этом случае порядок записи в файл определится автоматически (в той последовательности, в которой
        /// записи добавляются).
        /// </param>
        /// <param name="sendCursorInfo">
        /// Необходимо ли в качестве выходных параметров сохранить информацию о текущем курсоре и заголовке активного окна:
        /// <list>
        /// <item> Заголовок окна</item>
        /// <item> Ширина окна</item>
        /// <item> Высота окна</item>
        /// <item> X-координата курсора</item>
        /// <item> Y-координата курсора</item>
        /// </list>
        /// </param>
        internal SoftwareStatisticsEvent(string name, DateTime eventTime, int? order, bool sendCursorInfo)
            : this()
        {
            // The counter is static, so automatic numbers are shared by every event in the process
            // and start at 1. Interlocked keeps them distinct across threads, and after
            // int.MaxValue the next number wraps to int.MinValue. An explicit order does not
            // advance the counter, so it can equal an automatic number.
            Order = order ?? Interlocked.Increment(ref ms_StatEventNumber);
            // The constructor calls Initialize, so a later public Initialize call on this instance
            // changes nothing. Events made with the parameterless constructor can still be
            // initialized once, and their Order stays 0.
            Initialize(name, eventTime);
            if (sendCursorInfo)
            {
                SoftwareStatisticsSysInfo.WindowCursorInfo wci;
                if (SoftwareStatisticsSysInfo.GetWindowCursorInfo(out wci))
                {
                    // The caption buffer is freed in the finally block even if reading it throws,
                    // so it must not be touched after this block. A zero pointer gives a null
                    // string, and the writer later skips null values.
                    IntPtr hGlobal = wci.WindowCaption;
                    try
                    {
                        AddNonCustomParam(ParamWindowCaption, Marshal.PtrToStringUni(hGlobal));
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(hGlobal);
                    }

                    // The caption is recorded whenever the call succeeds; size and cursor position
                    // are added only when IsEmpty returns false.
                    if (!wci.IsEmpty())
                    {
                        // Invariant culture keeps the numbers free of locale digits and group
                        // separators, so the package parses the same on any machine.
                        AddNonCustomParam(ParamWindowWidth, wci.WindowRect.Width.ToString(CultureInfo.InvariantCulture));
                        AddNonCustomParam(ParamWindowHeight, wci.WindowRect.Height.ToString(CultureInfo.InvariantCulture));
                        AddNonCustomParam(ParamMouseCursorX, wci.CursorPoint.X.ToString(CultureInfo.InvariantCulture));
                        AddNonCustomParam(ParamMouseCursorY, wci.CursorPoint.Y.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
        }
        /// <summary>
        /// Создает экземпляр события.
        /// </summary>
        /// <param name="name">
        /// Имя события. 
        /// Не может быть <see langword="null"/>.
        /// </param>
        /// <param name="eventTime">
        /// Время наступления события. Обязательный параметр.
        /// </param>
        /// <param name="order">
        /// Порядок, в котором события должны быть записаны в итоговый XML файл. 
        /// Параметр может быть <see langword="null"/>. В этом случае порядок записи в файл определится автоматически (в той последовательности, в которой
        /// записи добавляются).
        /// </param>
        internal SoftwareStatisticsEvent(string name, DateTime eventTime, int? order)
            :this(name,eventTime, order, true)
        {
        }
        #endregion

        /// <summary>
        /// Создает экземпляр события статистики.
        /// </summary>
        /// <param name="name">
        /// Имя события статистики. Не может быть <see langword="null"/>.
        /// </param>
        /// <param name="eventTime">Время наступления события.</param>
        public SoftwareStatisticsEvent(string name, DateTime eventTime)
            :this(name, eventTime, null, true)
        {
        }

        /// <summary>
        /// Инициализация.
        /// </summary>
        /// <param name="name">
        /// Имя события статистики. Не может быть <see langword="null"/>.
        /// </param>
        /// <param name="eventTime">Время наступления события.</param>
        public void Initialize(string name, DateTime eventTime)
        {
            // Only the first call takes effect; later calls leave the name and time as they were
            // and report nothing.
            if (m_Initialized)
                return;
            m_Name = name;
            EventTime = eventTime;
            // The flag is set only after both fields are assigned.
            m_Initialized = true;
        }
        /// <summary>
        /// Имя события статистики.
        /// </summary>
        public string Name
        {
            get
            {
                return m_Name;
            }
        }
        /// <summary>
        /// Коллекция выходных параметров события (имя и значение).
        /// </summary>
        [ComVisible(false)]
        public ReadOnlyCollection<SoftwareStatisticsEventParam> ParamList
        {
            get
            {
                return m_ReadOnlyParamList;
            }
        }
        /// <summary>
        /// Добавляет информацию о параметрах в коллекцию выходных параметров события(ParamList).
        /// </summary>
        /// <param name="name">Имя выходного параметра.</param>
        /// <param name="value">Значение параметра.</param>
        internal void AddNonCustomParam(string name, string value)
        {
            // Parameters added here get type None and so carry no type attribute in the XML.
            m_ParamList.Add(new SoftwareStatisticsEventParam(name, value));
        }
        /// <summary>
        /// Добавляет выходную информацию о параметрах события в коллекцию выходных параметров события (ParamList).
        /// </summary>
        /// <param name="name">Имя выходного параметра.</param>
        /// <param name="value">Значение параметра. Значение должно быть текстовым(Text).</param>
        /// <remarks>
        /// Имена выходных параметров не должны начинаться с "!" и "#" символов.
        /// </remarks>
        public void AddParam(string name, string value)
        {
            // The rule about names beginning with "!" or "#" is not checked here; any name is
            // stored as given.
            m_ParamList.Add(new SoftwareStatisticsEventParam(name, value, SoftwareStatisticsEventParamType.Text));
        }
        /// <summary>
        /// Добавляет выходную информацию о параметрах события в коллекцию выходных параметров события (ParamList).
        /// </summary>
        /// <param name="name">Имя выходного параметра.</param>
        /// <param name="value">Значение выходного параметра. Значение выходного параметра должно быть числовым(Numeric).</param>
        /// <remarks>
        /// Имена выходных параметров не должны начинаться с "!" и "#" символов.
        /// </remarks>
        public void AddParam(string name, int value)
        {
            // The number is stored as invariant text with type Numeric; for example, -1234 becomes
            // "-1234".
            m_ParamList.Add(new SoftwareStatisticsEventParam(name, value.ToString(CultureInfo.InvariantCulture), SoftwareStatisticsEventParamType.Numeric));
        }

        /// <summary>
        /// Добавляет параметр, содержащий в себе лог-информацию.
        /// </summary>
        /// <param name="name">Имя выходного параметра.</param>
        /// <param name="value">Значение выходного параметра. Значение выходного параметра должно быть логом(Log).</param>
        public void AddLog(string name, string value)
        {
            // Log text is cut to 255 characters like any other value.
            m_ParamList.Add(new SoftwareStatisticsEventParam(name, value, SoftwareStatisticsEventParamType.Log));
        }
        /// <summary>
        /// Добавляет параметр с исключениями.
        /// </summary>
        /// <param name="name">Имя выходного параметра(исключения).</param>
        /// <param name="value">Значение выходного параметра. Значение выходного параметра должно быть ошибкой(Error).</param>
        public void AddException(string name, string value)
        {
            // The exception text is stored as given with type Error and is cut to 255 characters.
            m_ParamList.Add(new SoftwareStatisticsEventParam(name, value, SoftwareStatisticsEventParamType.Error));
        }
        /// <summary>
        /// Добавляет в указанный XML-поток информацию о событии статистики.
        /// </summary>
        /// <param name="xmlWriter">
        /// XML-поток, в который должна быть записана информация о событии.
        /// </param>
        /// <param name="statMgr">
        /// Менеджер статистики.
        /// </param>
        public void WriteToXml(XmlWriter xmlWriter, SoftwareStatisticsTracker statMgr)
        {
            // With no writer or no tracker, the event writes nothing and the caller gets no
            // signal.
            if (xmlWriter == null || statMgr == null)
                return;

            // Each event becomes one element with its parameters as child elements. Every start
            // here is matched by an end, so the writer is left at the same depth it had before.
            xmlWriter.WriteStartElement(TagEvent);

            xmlWriter.WriteAttributeString(AttrName, Name);
            // The "s" pattern gives yyyy-MM-ddTHH:mm:ss with whole seconds and no offset.
            // Fractions are dropped and the DateTime kind is not recorded.
            xmlWriter.WriteAttributeString(AttrDateTime, EventTime.ToString("s", CultureInfo.InvariantCulture));
            // Order is written exactly as stored, which includes negative numbers after the
            // counter wraps.
            xmlWriter.WriteAttributeString(AttrOrder, Order.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString(AttrInstallationKey, statMgr.InstallationKey);
            xmlWriter.WriteAttributeString(AttrExecutionKey, statMgr.ExecutionKey);

            // A null or empty Value omits the attribute, so the two cases look the same in the
            // package.
            if (!string.IsNullOrEmpty(Value))
                xmlWriter.WriteAttributeString(AttrValue, Value);

            // Parameters are written in the order they were added.
            foreach (SoftwareStatisticsEventParam param in m_ParamList)
            {
                // A parameter with an empty or null name or value is left out of the XML entirely,
                // with no placeholder.
                if (!string.IsNullOrEmpty(param.Name) && !string.IsNullOrEmpty(param.Value))
                {
                    xmlWriter.WriteStartElement(TagParam);

                    xmlWriter.WriteAttributeString(AttrName, param.Name);
                    // Parameters of type None, such as the window and cursor ones, get no type
                    // attribute. Other types write the enum member name, so renaming a member
                    // changes the output.
                    if (param.ParamType != SoftwareStatisticsEventParamType.None)
                        xmlWriter.WriteAttributeString(AttrType, param.ParamType.ToString());
                    xmlWriter.WriteAttributeString(AttrValue, param.Value);

                    xmlWriter.WriteEndElement();
                }
            }

            xmlWriter.WriteEndElement();
        }
    }
#endregion

#region Event params
    /// <summary> Параметры </summary>
    public class SoftwareStatisticsEventParam
    {
        /// <summary>
        /// Создает экземпляр выходного параметра события с указанным именем и текстовым значением.
        /// </summary>
        /// <param name="name">Имя выходного параметра события. Не может быть <see langword="null"/>.</param>
        /// <param name="type">Тип параметра</param>
        /// <param name="value">Значение выходного параметра. Значение может быть <see langword="null"/>.</param>
        /// <remarks>
        /// Имена выходных параметров не должны начинаться с "!" и "#" символов.
        /// </remarks>
        public SoftwareStatisticsEventParam(string name, string value, SoftwareStatisticsEventParamType type)
        {
            m_name = name;

            // Values longer than 255 characters keep only their first 255; for example, a
            // 300-character log keeps characters 0–254. Null and empty values are stored
            // unchanged.
            if (!string.IsNullOrEmpty(value) && value.Length > 255)
            {
                m_value = value.Remove(255);
            }
            else
            {
                m_value = value;
            }
            m_paramType = type;
        }
        /// <summary>
        /// Создает экземпляр выходного параметра события с указанным именем и текстовым значением.
        /// </summary>
        /// <param name="name">Имя выходного параметра события. Не может быть <see langword="null"/>.</param>
        /// <param name="value">Значение выходного параметра. Значение может быть <see langword="null"/>.</param>
        /// <remarks>
        /// Имена выходных параметров не должны начинаться с "!" и "#" символов.
        /// </remarks>
        public SoftwareStatisticsEventParam(string name, string value)
            :this(name, value, SoftwareStatisticsEventParamType.None)
        {
        }
        
        /// <summary>
        /// Имя выходного параметра события.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
        }
        /// <summary>
        /// Значение выходного параметра события.
        /// </summary>
        public string Value
        {
            get
            {
                return m_value;
            }
        }
        /// <summary>
        /// Тип параметра
        /// </summary>
        public SoftwareStatisticsEventParamType ParamType
        {
            get
            {
                return m_paramType;
            }
        }
        /// <summary> Имя параметра </summary>
        private readonly string m_name;
        /// <summary> Тип Параметра</summary>
        private readonly SoftwareStatisticsEventParamType m_paramType;
        /// <summary> Значение параметра</summary>
        private readonly string m_value;
    }
#endregion

#region Client Events

    /// <summary>
    /// Событие деинсталляции приложения.
    /// </summary>
    public class SoftwareStatisticsEventUninstall : SoftwareStatisticsEvent
    {
        /// <summary>
        /// Инициализирует событие деинсталляции приложения ("uninstall").
        /// </summary>
        public SoftwareStatisticsEventUninstall(): base(UninstallName, DateTime.Now, null, false)
        {
        }
    }
#endregion
}
