// 007's and 017's string tables live in their parts' namespaces (two tables cannot share a full
// name in one assembly); this keeps the files' "using Localization;" lines compiling.
namespace Localization
{
}
