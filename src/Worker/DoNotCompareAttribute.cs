/*
 * Marks CacheEntry fields that DataManager ignores when detecting changed entries.
 */
using System;

namespace Worker
{
    public sealed class DoNotCompareAttribute : Attribute
    {
    }
}
