/*
 * Metadata readable both as raw bytes and as a string.
 */
namespace Till.Browser.Connector {
    public interface Metadata {
        byte[] getAsByteArray();
        string getAsString();
    }
}
