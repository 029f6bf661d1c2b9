/*
 * Pairs a computed value with whether its computation was deterministic.
 */
using CT;

namespace CT {
    public class Det<R> {
        public R value;
        public bool deterministic;
    }

}
