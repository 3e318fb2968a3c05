/*
 * Replaces the AWS blob provider's S3 client factory, so that blobs go to an S3-compatible
 * endpoint using a static key pair.
 */
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Volo.Abp.BlobStoring.Aws;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Encryption;

namespace Melteria.Management
{
    /// <summary>
    /// ReplaceServices makes this class the registered IAmazonS3ClientFactory in place of the
    /// default one.
    /// </summary>
    [Dependency(ReplaceServices = true)]
    [ExposeServices(typeof(IAmazonS3ClientFactory))]
    public class OvhAmazonS3ClientFactory : DefaultAmazonS3ClientFactory
    {
        public OvhAmazonS3ClientFactory(
            IDistributedCache<AwsTemporaryCredentialsCacheItem> cache,
            IStringEncryptionService stringEncryptionService)
            : base(cache, stringEncryptionService)
        {
        }

        /// <summary>
        /// Uses the configuration's Region value as the service URL and its Name as the signing
        /// region, and builds the client straight from the access key pair without calling the
        /// base, so the base factory's temporary-credential handling does not run.
        /// </summary>
        public override Task<AmazonS3Client> GetAmazonS3Client(AwsBlobProviderConfiguration configuration)
        {
            var clientConfig = new AmazonS3Config
            {
                ServiceURL = configuration.Region,
                AuthenticationRegion = configuration.Name
            };
            
            return Task.FromResult(
                new AmazonS3Client(
                    configuration.AccessKeyId,
                    configuration.SecretAccessKey,
                    clientConfig)
            );
        }
    }
}
