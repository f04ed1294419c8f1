/*
 * Keeps one MachineId per instance behind a lock. The source is read on first use and read again
 * after any read that reported an error.
 */
namespace RalveTor.Licensing.Core
{
    /// <summary>
    /// 进程内缓存的机器码提供者；首次读取或上轮读取出错时重新读取，
    /// 新结果的有效分量数不少于旧缓存时才替换。
    /// </summary>
    internal sealed class MachineIdProvider
    {
        private readonly IMachineIdSource _source;
        private readonly object _sync = new object();
        private MachineId _cached;
        private bool _lastReadHadError;

        public MachineIdProvider(IMachineIdSource source)
        {
            _source = source;
        }

        public MachineId Get()
        {
            lock (_sync)
            {
                if (_cached == null || _lastReadHadError)
                {
                    _source.Read(out var machineGuid, out var baseBoard, out var systemDisk, out var hadError);
                    var fresh = MachineIdHasher.Create(machineGuid, baseBoard, systemDisk, _source.MachineName);
                    // 只在新读到的信息量 ≥ 旧缓存时才替换，避免偶发读取失败丢掉已有分量。
                    if (_cached == null || fresh.ValidCount >= _cached.ValidCount)
                    {
                        _cached = fresh;
                    }
                    _lastReadHadError = hadError;
                }
                return _cached;
            }
        }
    }
}
