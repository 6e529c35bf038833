// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
namespace Nancy
{
    public class Url
    {
        public Url(string scheme, string hostName, int? port, string basePath, string path, string query)
        {
            Scheme = scheme;
            HostName = hostName;
            Port = port;
            BasePath = basePath ?? string.Empty;
            Path = string.IsNullOrEmpty(path) ? "/" : path;
            Query = string.IsNullOrEmpty(query) ? string.Empty : "?" + query.TrimStart('?');
        }

        public string Scheme { get; }
        public string HostName { get; }
        public int? Port { get; }
        public string BasePath { get; }
        public string Path { get; }
        public string Query { get; }

        public string SiteBase => Scheme + "://" + HostName + (Port.HasValue ? ":" + Port : string.Empty);

        public override string ToString() => SiteBase + BasePath + Path + Query;

        public static implicit operator string(Url url) => url?.ToString();
    }
}
