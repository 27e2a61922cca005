/*
 * Declares a class based on JigSingleton<ServerManager> that adds no members.
 */
using BestHTTP;
using BestHTTP.JSON.LitJson;
using ImaginationOverflow.UniversalDeepLinking;

public class ServerIO : JigSingleton<ServerManager>
{

}
