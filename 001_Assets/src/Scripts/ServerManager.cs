/*
 * Declares ServerManager as a subclass of ServerIOWorkshop that adds no members.
 */
using BestHTTP;
using BestHTTP.JSON.LitJson;
using UnityEngine;
using UnityEngine.Networking;
using ImaginationOverflow.UniversalDeepLinking;
using UnityEngine.SceneManagement;

public class ServerManager : ServerIOWorkshop
{
	
}
