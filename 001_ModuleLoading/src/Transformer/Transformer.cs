/*
 * Declares three callback signatures: two take no arguments, one takes a long.
 */
namespace Transformer
{
    public delegate void OnBeginStreamResetDelegate();

    public delegate void OnEndStreamResetDelegate();

    public delegate void OnStreamInfoDelegate(long streamInfo);
}
