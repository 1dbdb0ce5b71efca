/// <summary>
/// Plain data classes that the JSON serializer fills from the signed manifest and from the
/// transaction journal.
/// </summary>
public class UpdateFile { public string path; public string sha256; public long size; }
public class UpdateManifest
{
    public int schema; public long revision; public string version; public string baseUrl; public UpdateFile[] files;
}
public class UpdateRecord { public string path; public bool original; }
public class UpdateJournal { public UpdateRecord[] records; }
