/*
 * Wraps each item's own ToJson text in brackets, separated by commas. An empty list gives [], and
 * items are not escaped, so each must already be valid JSON.
 */
using System.Collections.Generic;

namespace RaldeNex.Model
{
    interface IJSONSerializer
    {
        string ToJson();
    }

    /// <summary>
    /// 可序列化为JSON数组的列表
    /// </summary>
    class TALRARIAList<T> : List<T>, IJSONSerializer where T : IJSONSerializer
    {
        public string ToJson()
        {
            List<string> items = new List<string>();
            foreach (T item in this)
            {
                items.Add(item.ToJson());
            }
            return "[" + string.Join(",", items) + "]";
        }
    }
}
