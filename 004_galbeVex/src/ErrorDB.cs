/*
 * Holds an error code and message; the default constructor sets Code to -1 and Message to an empty
 * string.
 */
namespace galbeVex
{
    public class ErrorDB
    {
        public int Code { get; set; }
        public string Message { get; set; }

        public ErrorDB()
        {
            Code = -1;
            Message = "";
        }
        public ErrorDB(int code, string message)
        {
            Code = code;
            Message = message;
        }
    }
}
