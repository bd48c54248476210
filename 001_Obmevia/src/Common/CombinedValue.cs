/*
 * Immutable pair of two values that each support equality and ordering, usable as a composite key
 * or sort key. Equality needs both parts to match, and the hash XORs the two parts' hash codes.
 * Ordering is lexicographic: the first values decide and the second only breaks ties. Every
 * operator delegates to Equals or CompareTo. The static Create method infers the type arguments.
 */
using System;

namespace Obmevia.Common {

    /// <summary>
    /// 表示两个已经实现接口<see cref="IEquatable{T}"/>和<see cref="IComparable{T}"/>
    /// 的类型的组合值。
    /// </summary>
    public struct CombinedValue<TFirst, TSecond> : IEquatable<CombinedValue<TFirst, TSecond>>, IComparable<CombinedValue<TFirst, TSecond>>
        where TFirst : IEquatable<TFirst>, IComparable<TFirst>
        where TSecond : IEquatable<TSecond>, IComparable<TSecond> {
        private readonly TFirst _first;
        private readonly TSecond _second;

        /// <summary>
        /// 初始化<see cref="CombinedValue{TFirst,TSecond}"/>的新实例.
        /// </summary>
        public CombinedValue(TFirst first, TSecond second) {
            _first = first;
            _second = second;
        }

        /// <summary>
        /// 获取第一个值。
        /// </summary>
        public TFirst First => _first;

        /// <summary>
        /// 获取第二个值。
        /// </summary>
        public TSecond Second => _second;

        /// <summary>
        /// 解开<see cref="CombinedValue{TFirst,TSecond}"/>。
        /// </summary>
        public void Deconstruct(out TFirst first, out TSecond second) {
            first = _first;
            second = _second;
        }

        /// <summary>
        /// 返回此实例的字符串表示形式。
        /// </summary>
        public override string ToString() {
            // Formats with no space after the comma, e.g. (3,abc).
            return $"({_first},{_second})";
        }

        /// <summary>
        /// 判断是否等于另一个<see cref="CombinedValue{TFirst,TSecond}"/>。
        /// </summary>
        public bool Equals(CombinedValue<TFirst, TSecond> other) {
            // The first part is checked first and the second is skipped when it differs; the call
            // is made on this instance's part, so a null reference-type part here throws
            // NullReferenceException.
            return _first.Equals(other._first) && _second.Equals(other._second);
        }

        /// <summary>
        /// 判断是否等于另一个对象。
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }
            // Boxed values of any other type, including a pair with different type arguments, are
            // unequal.
            return (obj is CombinedValue<TFirst, TSecond> value) && Equals(value);
        }

        /// <summary>
        /// 判断两个<see cref="CombinedValue{TFirst,TSecond}"/>是否相等。
        /// </summary>
        public static bool operator ==(CombinedValue<TFirst, TSecond> a, CombinedValue<TFirst, TSecond> b) {
            return a.Equals(b);
        }

        /// <summary>
        /// 判断两个<see cref="CombinedValue{TFirst,TSecond}"/>是否不等。
        /// </summary>
        public static bool operator !=(CombinedValue<TFirst, TSecond> a, CombinedValue<TFirst, TSecond> b) {
            return !(a == b);
        }

        /// <summary>
        /// 返回此实例的哈希代码值。
        /// </summary>
        public override int GetHashCode() {
            // Pairs that are equal under Equals have equal parts, so they always share a hash
            // code.
            return _first.GetHashCode() ^ _second.GetHashCode();
        }

        /// <summary>
        /// 比较两个实例的位置大小。如果大于另一个实例则返回正数（&gt;0），等于则返回0（=0），小于则返回负数（&lt;0）。
        /// </summary>
        public int CompareTo(CombinedValue<TFirst, TSecond> other) {
            //first,second不使用operator比较，而使用CompareTo比较，
            //避免CombinedValue为可空类型时的隐式取值逻辑。

            int firstCompare = _first.CompareTo(other._first);
            // (1,9) < (2,0) because the first values differ; (2,0) < (2,5) falls through to the
            // second comparison.
            if (firstCompare != 0) {
                return firstCompare;
            }
            return _second.CompareTo(other._second);
        }

        /// <summary>
        /// 判断前者是否位于后者的后面.
        /// </summary>
        public static bool operator >(CombinedValue<TFirst, TSecond> a, CombinedValue<TFirst, TSecond> b) {
            // All four relational operators use CompareTo, so they agree with any sort that uses
            // it.
            return a.CompareTo(b) > 0;
        }

        /// <summary>
        /// 判断前者是否位于后者的前面.
        /// </summary>
        public static bool operator <(CombinedValue<TFirst, TSecond> a, CombinedValue<TFirst, TSecond> b) {
            return a.CompareTo(b) < 0;
        }

        /// <summary>
        /// 判断前者是否位于后者的后面或等于后者.
        /// </summary>
        public static bool operator >=(CombinedValue<TFirst, TSecond> a, CombinedValue<TFirst, TSecond> b) {
            return a.CompareTo(b) >= 0;
        }

        /// <summary>
        /// 判断前者是否位于后者的前面或等于后者.
        /// </summary>
        public static bool operator <=(CombinedValue<TFirst, TSecond> a, CombinedValue<TFirst, TSecond> b) {
            return a.CompareTo(b) <= 0;
        }
    }

    /// <summary>
    /// 表示一个创建<see cref="CombinedValue{TFirst,TSecond}"/>的类。
    /// </summary>
    public static class CombinedValue {
        /// <summary>
        /// 创建<see cref="CombinedValue{TFirst,TSecond}"/>的新实例。
        /// </summary>
        public static CombinedValue<TFirst, TSecond> Create<TFirst, TSecond>(TFirst first, TSecond second)
            where TFirst : IEquatable<TFirst>, IComparable<TFirst>
            where TSecond : IEquatable<TSecond>, IComparable<TSecond> {
            // Type arguments are inferred, e.g. Create(1, "a") yields CombinedValue<int,string>.
            return new CombinedValue<TFirst, TSecond>(first, second);
        }
    }
}
