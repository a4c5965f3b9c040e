/*
 * Pairs a host name with the UpdateResult code reported for it.
 */
namespace ducapi
{
    public class DucUpdateResult
    {
        public UpdateResult ResultCode;
        public string HostName;

        public DucUpdateResult(string name, UpdateResult resultCode)
        {
            HostName = name;
            ResultCode = resultCode;
        }
    }
}
