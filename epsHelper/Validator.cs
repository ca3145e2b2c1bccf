namespace epsHelper
{
    public class Validator
    {
        /// <summary>
        /// Digits only, so the text sorts in time order, for example 20240517143009.
        /// </summary>
        public const string DateTimeDigitFormat = "yyyyMMddHHmmss";
    }
}
