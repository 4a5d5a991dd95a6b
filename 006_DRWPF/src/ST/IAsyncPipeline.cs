/*
 * Describes a pipeline whose single Run call asynchronously produces a T.
 */
using System.Threading.Tasks;

namespace ST
{
    public interface IAsyncPipeline<T>
    {
        Task<T> Run();
    }
}
