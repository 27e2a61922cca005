// The namespaces every file of the project sees, as the Unity project's users expect of them.
global using QuanoRen.Patterns;
global using ServerEnvironment = Environments;
global using QuanoRen.Darwin;
