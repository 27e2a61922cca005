using BestHTTP;
using BestHTTP.JSON.LitJson;
using ExtensionMethods;
using ImaginationOverflow.UniversalDeepLinking;

public class ServerIO : JigSingleton<ServerManager>
{

}
