/*
 * Registers DalOptions with the options system so it can be injected, and applies the caller's
 * configuration delegate if one is given; AddDal registers nothing else.
 */
using CalbeTia.Dal.Entities;
using CalbeTia.Dal.Repository;
using CalbeTia.OpResults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Linq.Expressions;

namespace CalbeTia.Dal
{
    /// <summary>
    /// EnableOpsHisotry stays true unless a configure delegate turns it off.
    /// </summary>
    public class DalOptions
    {
        /// <summary>
        /// 是否启用操作历史记录
        /// </summary>
        public bool EnableOpsHisotry { get; set; } = true;
    }


    public static class ServiceCollectionExtensions
    {
        public static void AddDal(this IServiceCollection services, Action<DalOptions> configure = null)
        {
            var builder = services.AddOptions<DalOptions>();
            // With no delegate, the options keep their default values.
            if (configure != null)
            {
                builder.Configure(configure);
            }

        }

    }
}
