namespace DravoVo
{
    /// <summary>
    /// Результат действия с описанием ошибки
    /// </summary>
    public struct ActionResult<T>
    {
        /// <summary>
        /// Результат выполнения
        /// </summary>
        public T Result { get; set; }             

        /// <summary>
        /// Ошибки, возникающие в ходе обработки запроса
        /// </summary>
        public string Error { get; set; }      
    }
}
