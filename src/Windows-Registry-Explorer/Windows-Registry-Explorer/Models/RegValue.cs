namespace RegistryScanner
{
    /// <summary>
    /// Represent a value in registry
    /// </summary>
    public class RegValue
    {
        /// <summary>
        /// Tipo del dato
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// Nome del valore
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// Dato
        /// </summary>
        public string Data { get; }

        /// <summary>
        /// Costruttore di RegValye
        /// </summary>
        public RegValue(string valueName, string type, string data)
        {
            this.Type = type;
            // Value holds the value's name, not its content. Data holds the content as text, and
            // Type holds the type name.
            this.Value = valueName;
            this.Data = data;
        }
    }
}
