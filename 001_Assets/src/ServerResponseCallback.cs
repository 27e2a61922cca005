// A server request's result: its body, its error (null on success) and its status code.
public delegate void ServerResponseCallback(string data, string error, int code);

public delegate void ServerResponseCallback<T>(T result, string error);
