/*
 * Contract for calling a JavaScript method by name; holds ValueFromJs.
 */
namespace ZendaLia
{
    public interface IKaratCompactWebClient
    {
        string ValueFromJs { get; set; }
        string CallJavaScript(string methodName, params object[] args);
    }
}
