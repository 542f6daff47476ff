namespace CalbeTia.OpResults
{
    /// <summary>
    /// Outcome of a service operation; the subclass tells which outcome it is.
    /// </summary>
    /// <typeparam name="T">结果数据类型</typeparam>
    public abstract class OpResult<T>
    {
        /// <summary>
        /// The data of a success.
        /// </summary>
        public T Data { get; protected set; }

        /// <summary>
        /// The message of a failure.
        /// </summary>
        public string Message { get; protected set; }
    }

    public class SucceededOpResult<T> : OpResult<T>
    {
        public SucceededOpResult(T data)
        {
            this.Data = data;
        }
    }

    public class FailedOpResult<T> : OpResult<T>
    {
        public FailedOpResult(string message)
        {
            this.Message = message;
        }
    }

    public class NotFoundOpResult<T> : OpResult<T>
    {
    }
}
