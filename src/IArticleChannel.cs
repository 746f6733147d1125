/*
 * A disposable channel: request a slice of segments, then read each decoded body by id.
 */
using System;
using System.Threading;

namespace AlnoTec
{
    internal interface IArticleChannel : IDisposable
    {
        void RequestBodies(Segment[] articles, int start, int count);
        DecodedPart ReadBody(string id, CancellationToken token);
    }
}
