/*
 * Fetches and deserializes a skeleton definition from a URL through the shared JSON loader.
 */
using System;

namespace SOLBENIX
{
    class SkeletonLoader
    {
        public SkeletonLoader()
        {
        }

        public Promise<SkeletonDef, Error> Load(System.Uri url)
        {
            return ServiceProvider.Get().jsonLoader.Load<SkeletonDef>(url);
        }
    }
}
