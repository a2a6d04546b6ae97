/*
 * Adds no services: AddDb hands back the same collection it receives, so calls can chain.
 */
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Db;

public static class DbCollectionExtensions
{
    public static IServiceCollection AddDb(this IServiceCollection services)
    {
        return services;
    }
}
