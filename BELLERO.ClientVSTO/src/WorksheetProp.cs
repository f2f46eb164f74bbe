namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Класс, хранящий данные о конкретном листе документа.
    /// </summary>
    public class WorksheetProp
    {
        /// <summary>
        /// Экспортирован ли лист.
        /// </summary>
        public bool Export { get; set; }

        /// <summary>
        /// Удалять ли метаданные с листа.
        /// </summary>
        public bool RemoveMetadata { get; set; }

        /// <summary>
        /// Скрыт ли лист.
        /// </summary>
        public bool Hiden { get; set; }

        /// <summary>
        /// Очень скрыт ли лист.
        /// </summary>
        public bool VeryHiden { get; set; }
    }
}
