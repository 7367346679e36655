/// <summary>
/// Supplies the OAuth consumer key and secret as internal string constants.
/// </summary>
internal class OAuth
{
    internal const string ConsumerKey_Enc = "<ENCRYPTED_CONSUMER_KEY>";
    internal const string ConsumerSecret_Enc = "<ENCRYPTED_CONSUMER_SECRET>";
}
