namespace Obmevia.Threading
{
    /// <summary>
    /// 调用结果，标识了操作是否完成以及完成时的返回值。
    /// </summary>
    /// <typeparam name="T">操作返回值的类型。</typeparam>
    public struct InvokeResult<T>
    {
        public InvokeResult(T result)
        {
            IsCompleted = true;
            Result = result;
        }

        /// <summary>
        /// 操作是否已执行完成；等待超时而未执行时为false。
        /// </summary>
        public bool IsCompleted { get; }

        /// <summary>
        /// 操作的返回值；未执行时为默认值。
        /// </summary>
        public T Result { get; }
    }
}
