// The namespaces every file of the project sees, as the Unity project's users expect of them.
global using QuanoRen.Patterns;
global using MemeMetaResponse = QuanoRen.Core.ServerResponse.MemeMetaResponse;
global using ServerEnvironment = Environments;
global using QuanoRen.Darwin;
global using DeviceCategory = QuanoRen.Core.DeviceCategory;
global using EmbedTemplate = QuanoRen.Core.ServerResponse.EmbedTemplate;
