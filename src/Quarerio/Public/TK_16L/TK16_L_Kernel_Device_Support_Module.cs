/********
*Файл TK16_L_Kernel_Device_Support_Module.cs. Реализация базового класса для KDSM модуля.
********/
using System;
using System.Linq;
using Quarerio.Public.Exceptions;
using Quarerio.Public.TK_16L;

namespace Quarerio.Public.TK_16L
{
    /// <summary>
    /// Exception type for KDSM module errors. It passes every argument to TMy_Exception unchanged.
    /// </summary>
    public class TK16L_Kernel_Module_Exception : TMy_Exception
    {
        public TK16L_Kernel_Module_Exception(string exc_message, ExceptionClass Exc_class,
            int Exc_code, Exception original_exc)
            : base(exc_message, Exc_class, Exc_code, original_exc)
        { }
    }
    /// <summary>
    /// This class is base class for all TK-16L KDSM moduls.
    /// </summary>
    public class TK16_L_Kernel_Device_Support_Module
    {
        //Interface to kernel generic functions
        public ITK16_L_Kernel_Serial_Ports_Functions _kernelInterface;

        //Директории для инициализации и архива:
        public string _initializationDataDirectory;//директория для инициализации
        public string _archiveDataDirectory;//директория для архива

        /// <summary>
        /// These are public delegate fields and stay null until something assigns them, so check
        /// for null before invoking.
        /// </summary>
        public ServerConnectDisconnect OnConnect;
        public ServerConnectDisconnect OnDisconnect;
        public ServerDataRequestReceived OnStartSendData;
        public ServerDataRequestReceived OnStopSendData;

		public ITK16_L_KDSM_Server_Protocol_Callback _serverCallback;
        /// <summary>
        /// Init function. Must be defined in derived classes!
        /// </summary>
        //Указание библиотеке протокола о том, что есть такой интерфейс - интерфейс функций ядра

        // Вход:
        //
        // - kernelInterface
        //
        //kernelInterface запускается модулем Quarerio.TK_16L.Kernel.Device.Support.Module
        //в момент вызова TK16_L_Kernel_Device_Support_Module::Init
        //
        //
        // - serverCallback
        //
        //serverCallback запускается модулем Quarerio.TK_16L.Kernel.Device.Support.Module
        //в момент вызова TK16_L_Kernel_Device_Support_Module::Init.
        //
        // - initializationDataDirectory
        //
        //Директория, в которой размещаются файлы конфигурации.
        //
        // - archiveDataDirectory
        //
        //Директория, в которой создаются архивные файлы.
        //
        // - watchdog
        //
        //Это сторожевой таймер. В инициализации (в функции Init), подписывается на его события
        //при необходимости.
        //
        //
        // Выход:
        //
        // - networkCommandsInterface
        //
        //networkCommandsInterface устанавливается если данный KDSM поддерживает сетевые команды от сервера к клиенту.
        public virtual void Init(ITK16_L_Kernel_Serial_Ports_Functions kernelInterface,
            out ITK16_L_KDSM_Server_Protocol_Support networkCommandsInterface,
            ITK16_L_KDSM_Server_Protocol_Callback serverCallback,
            string initializationDataDirectory, string archiveDataDirectory,
            ITK16_L_WatchDog watchdog)
            {
            // Init only stores the references. The watchdog argument is not kept here, so a
            // derived class that needs it must keep or subscribe to it itself.
            _kernelInterface = kernelInterface;
            // An out parameter must be assigned before returning. Null means this module takes no
            // network commands from the server, and a derived class that supports them must set
            // it.
            networkCommandsInterface = null;
			_serverCallback = serverCallback;
			_initializationDataDirectory = initializationDataDirectory;
			_archiveDataDirectory = archiveDataDirectory;
            }
        /// <summary>
        /// Function, called in  behind of scenes loop. Could be defined.
        /// </summary>
		public virtual void DoWork(ITK16_L_WatchDog watchdog)
            {
            }
        /// <summary>
        /// This function is called by the framework when it is detached from the kernel process. Must be defined in derived classes!
        /// </summary>
        public virtual void Close()
            {
            // Only the kernel interface is released here. The server callback and both directory
            // strings keep their values after Close.
            _kernelInterface = null;
            }
        /// <summary>
        /// This function is called by the framework to determine the KDSM module type. Must be defined in derived classes!
        /// </summary>
        public virtual UInt16 ModuleType()
            {
            // The base class reports type 0, and derived classes override this to report their own
            // type.
            return 0;
            }
        /// <summary>
        /// Returns the file description of the module.
        /// </summary>
        public virtual String FileDescription() 
            {
            // Empty unless a derived module overrides it.
            return String.Empty;
            }
        }
}
