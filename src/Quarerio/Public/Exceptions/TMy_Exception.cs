using System;

namespace Quarerio.Public.Exceptions
{
    /// <summary>
    /// <pre>Юзеровский класс для обработки ошибок.</pre>
    /// </summary>
    public class TMy_Exception : Exception
    {
        // класс исключения
        public ExceptionClass Exception_class;
        // код ошибки
        public int code;

        /// <summary>
        /// конструктор пользовательского исключения
        /// </summary>
        /// <param name="exc_message">сообщение об ошибке</param>
        /// <param name="Exc_class">класс исключения (например, ExceptionClass.DATA_BASE)</param>
        /// <param name="Exc_code">код исключения</param>
        /// <param name="original_exc">оригинальное исключение, которое можно сохранить в объекте класса TMy_Exception</param>
        public TMy_Exception(string exc_message, ExceptionClass Exc_class, int Exc_code, Exception original_exc)
            : base(exc_message, original_exc)
        {
            Exception_class = Exc_class;
            code = Exc_code;
        }

        /// <summary>
        /// конструктор пользовательского исключения
        /// </summary>
        /// <param name="exc_message">сообщение об ошибке</param>
        /// <param name="Exc_class">класс исключения (например, ExceptionClass.DATA_BASE)</param>
        /// <param name="Exc_code">код исключения</param>
        public TMy_Exception(string exc_message, ExceptionClass Exc_class, int Exc_code)
            : base(exc_message)
        {
            Exception_class = Exc_class;
            code = Exc_code;
        }

        /// <summary>
        /// This constructor leaves Exception_class at its zero value and code at 0, so ErrorCode is
        /// 0.
        /// </summary>
        public TMy_Exception(string str) : base(str)
        {
        }

        /// <summary>
        /// формирует цифровой код ошибки - используется для поиска сообщения, соответствующего ошибке (содержащегося в файле messages.txt)
        /// </summary>
        public int ErrorCode
        {
            get
            {
                // The class value is scaled by 1000 and the code added, so class value 3 with code
                // 12 gives 3012. Codes must stay in 0..999, or they run into the next class's
                // range.
                return (int)Exception_class * 1000 + code;
            }
        }

        /// <summary>
        /// Преобразует исключение в строку
        /// </summary>
        public override string ToString()
        {
            // Unlike the base ToString, this omits the type name. An inner exception is appended
            // through its own ToString, so a nested chain is printed all the way down.
            if (this.InnerException == null)
            {
                return this.Message + " " + this.StackTrace;
            }
            else
            {
                return this.Message + " " + this.StackTrace + " Inner exception: " + this.InnerException.ToString();
            }
        }

        /// <summary>
        /// Сообщенпие об ошибке
        /// </summary>
        public override string Message
        {
            get
            {
                // оригинальный метод
                return base.Message;
            }        
        }
    }
}
