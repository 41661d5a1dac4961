/*
 * Plain holder for one agent connection's settings; it has no behaviour.
 */
namespace ZensaRen.Ai;

public class AiConnection
{
    public AiProvider Provider;

    public string Url;

    public string Key;

    public string Model;

    public bool AllowChanges;

    public bool Stream;
}
