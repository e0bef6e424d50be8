/*
 * Rate limiter: tokens refill at a fixed rate up to a burst cap, and each successful call spends
 * its cost, while a call that cannot afford it spends nothing.
 */
using System;

namespace Valberex.Core
{
    public sealed class TokenBucket
    {
        private readonly double _burst, _perSecond;
        private double _tokens, _last = double.NaN;

        public TokenBucket(double burst, double perSecond)
        {
            _burst = Math.Max(1, burst);
            _perSecond = Math.Max(0.001, perSecond);
            _tokens = _burst;
        }

        public bool TryConsume(double now, double cost = 1)
        {
            // The first call only records the time; later calls add elapsed time multiplied by the
            // rate, capped at the burst.
            if (!double.IsNaN(_last))
                _tokens = Math.Min(_burst, _tokens + (now - _last) * _perSecond);
            _last = now;
            if (_tokens < cost) return false;
            _tokens -= cost;
            return true;
        }
    }
}
