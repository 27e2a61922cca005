// The back ends the app can talk to; all of them answer at QUANOREN_API_URL here (ServerIOCore).
public enum Environments
{
    Production,
    ProdUS,
    ProdEU,
    Prod,
    Staging,
    Test,
    Dev,
    Feature1,
    Feature2,
    Feature3,
    Fang1
}
