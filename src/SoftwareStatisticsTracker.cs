using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace StatService
{
    /// <summary>
    /// МЕНЕДЖЕР СТАТИСТИКИ.
    /// Собирает события одного запуска приложения (начало, завершение, сбой, активация окон и
    /// пользовательские события) и записывает их одним XML-пакетом.
    /// </summary>
    public class SoftwareStatisticsTracker
    {
        /// <summary>
        /// События запуска в порядке добавления.
        /// </summary>
        private readonly List<SoftwareStatisticsEvent> m_Events = new List<SoftwareStatisticsEvent>();
        /// <summary>
        /// Время запуска приложения (создания менеджера).
        /// </summary>
        private readonly DateTime m_StartTime;
        /// <summary>
        /// Процедура перехвата сообщений окон. Хранится в поле, чтобы делегат не был собран сборщиком мусора.
        /// </summary>
        private readonly SafeNativeMethods.HookProc m_HookProc;
        /// <summary>
        /// Дескриптор установленного перехвата.
        /// </summary>
        private readonly IntPtr m_Hook;

        /// <summary>
        /// Создает менеджер статистики для текущего запуска приложения и добавляет событие "app-start".
        /// </summary>
        /// <param name="productKey">Ключ продукта.</param>
        /// <param name="installationKey">Ключ текущей установки.</param>
        public SoftwareStatisticsTracker(string productKey, string installationKey)
        {
            ProductKey = productKey;
            InstallationKey = installationKey;
            ExecutionKey = Guid.NewGuid().ToString();
            m_StartTime = DateTime.Now;
            AddEvent(new SoftwareStatisticsEvent(SoftwareStatisticsEvent.AppStartName, m_StartTime));
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            m_HookProc = HookCallback;
#pragma warning disable 618 // the hook needs the native id of this thread
            m_Hook = SafeNativeMethods.SetWindowsHookEx(SafeNativeMethods.WH_CALLWNDPROC, m_HookProc, IntPtr.Zero, AppDomain.GetCurrentThreadId());
#pragma warning restore 618
        }

        /// <summary>
        /// Ключ продукта.
        /// </summary>
        public string ProductKey { get; private set; }
        /// <summary>
        /// Ключ хранилища параметров текущей установки.
        /// </summary>
        public string InstallationKey { get; private set; }
        /// <summary>
        /// Ключ хранилища параметров текущего запуска (новый для каждого менеджера).
        /// </summary>
        public string ExecutionKey { get; private set; }

        /// <summary>
        /// Добавляет событие в пакет текущего запуска.
        /// </summary>
        /// <param name="statEvent">Событие статистики.</param>
        public void AddEvent(SoftwareStatisticsEvent statEvent)
        {
            m_Events.Add(statEvent);
        }

        /// <summary>
        /// Завершает запуск: добавляет событие "app-finish" со временем работы приложения и снимает перехваты.
        /// </summary>
        public void Finish()
        {
            AddEvent(new SoftwareStatisticsEventAppFinish(m_StartTime, DateTime.Now));
            SafeNativeMethods.UnhookWindowsHookEx(m_Hook);
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        }

        /// <summary>
        /// Записывает в указанный XML-поток пакет текущего запуска: события в порядке Order
        /// (события с равным порядком - в порядке добавления).
        /// </summary>
        /// <param name="xmlWriter">XML-поток, в который записывается пакет.</param>
        public void WriteToXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(SoftwareStatisticsEvent.TagPackage);
            xmlWriter.WriteAttributeString(SoftwareStatisticsEvent.AttrProductKey, ProductKey);
            xmlWriter.WriteAttributeString(SoftwareStatisticsEvent.AttrInstallationKey, InstallationKey);
            xmlWriter.WriteAttributeString(SoftwareStatisticsEvent.AttrExecutionKey, ExecutionKey);
            foreach (SoftwareStatisticsEvent statEvent in m_Events.OrderBy(e => e.Order))
            {
                statEvent.WriteToXml(xmlWriter, this);
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Добавляет событие "app-failure" при необработанном исключении.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            AddEvent(new SoftwareStatisticsEventAppFailure(m_StartTime, DateTime.Now));
        }

        /// <summary>
        /// Процедура перехвата WH_CALLWNDPROC: передает активацию окна (WM_ACTIVATE) обработчику менеджера.
        /// </summary>
        private IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
        {
            // A negative code must go on to the next hook untouched.
            if (code >= 0)
            {
                SafeNativeMethods.CWPSTRUCT message = (SafeNativeMethods.CWPSTRUCT)Marshal.PtrToStructure(lParam, typeof(SafeNativeMethods.CWPSTRUCT));
                if (message.message == SafeNativeMethods.WM_ACTIVATE)
                {
                    long state = message.wParam.ToInt64();
                    int activation = (int)(state & 0xFFFF);
                    if (activation != SafeNativeMethods.WA_INACTIVE)
                    {
                        OnWindowActivation(new WindowActivationEventArgs(message.hwnd, message.lParam,
                            activation == SafeNativeMethods.WA_CLICKACTIVE, ((state >> 16) & 0xFFFF) != 0));
                    }
                }
            }
            return SafeNativeMethods.CallNextHookEx(m_Hook, code, wParam, lParam);
        }

        /// <summary>
        /// Добавляет события деактивации прежнего и активации нового окна.
        /// </summary>
        private void OnWindowActivation(WindowActivationEventArgs e)
        {
            AddEvent(new SoftwareStatisticsEventWindowDeactivation(e.OldActiveHandle));
            AddEvent(new SoftwareStatisticsEventWindowActivation(e.ActiveHandle));
        }
    }
}
