namespace Torritix.SupportAssist.Client.ShimLayer
{
    using System.Threading.Tasks;

    /// <summary>
    /// interface to implement initialization
    /// </summary>
    public interface IShimLayerInitialization
    {
        /// <summary>
        /// API to request for server to perform initialization
        /// </summary>              
        /// <returns>true if initialization have been performed successfully</returns>
        Task<bool> InitializeAsync();

        /// <summary>
        /// API to request for server to UnRegister with RunJob And Datastore Apis
        /// </summary>              
        /// <returns>true if UnRegister have been performed successfully</returns>
        /// <remarks>This API isn't supposed to be used unless Exception cases.</remarks>
        Task<bool> UnRegisterAsync();

    }
}
