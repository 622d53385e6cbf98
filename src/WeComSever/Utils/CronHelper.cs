/*
 * Wraps NCrontab for the cleaner: it holds a fixed list of named five-field presets and a helper
 * that gives the next matching time after an instant, or null when the expression does not parse.
 */
using System;
using System.Collections.Generic;
using NCrontab;

namespace WeComSever.Utils
{
    public sealed class CronPreset
    {
        public CronPreset(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; }
        public string Expression { get; }
    }

    /// <summary>
    /// 清理周期：五段式 cron 预设与下次执行时间（由 NCrontab 计算）
    /// </summary>
    public static class CronHelper
    {
        /// <summary>
        /// 第一项与 ConfigManager 的默认周期相同
        /// </summary>
        public static readonly IReadOnlyList<CronPreset> Presets = new[]
        {
            new CronPreset("每天凌晨3点", "0 3 * * *"),
            new CronPreset("每6小时", "0 */6 * * *"),
            new CronPreset("每12小时", "0 */12 * * *"),
            new CronPreset("每周日凌晨3点", "0 3 * * 0"),
        };

        /// <summary>
        /// 表达式无效时返回 null
        /// </summary>
        public static DateTime? GetNextOccurrence(string expression, DateTime after)
        {
            return CrontabSchedule.TryParse(expression)?.GetNextOccurrence(after);
        }
    }
}
