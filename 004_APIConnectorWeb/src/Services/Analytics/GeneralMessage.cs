namespace APIConnectorWeb.Services.Analytics
{
    using APIConnectorWeb.Interfaces;

    public class GeneralMessage : IGeneralMessage
    {
        private readonly string message;

        /// <summary>
        /// For example, ("Timeout", "step 2") gives "Timeout / step 2".
        /// </summary>
        public static IGeneralMessage Create(string error, string details)
        {
            return new GeneralMessage($"{error} / {details}");
        }

        public GeneralMessage(string message)
        {
            this.message = message;
        }

        public string GetMessage()
        {
            return message;
        }
    }
}
