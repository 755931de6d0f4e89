using System;
using System.Collections.Generic;
#pragma warning disable CS1591
namespace MiraRen
{
    #region Base Limit

    /// <summary>
    /// Base for value rules. Test reports whether a value is acceptable; Fix may also change the
    /// value and reports whether the result is acceptable.
    /// </summary>
    public abstract class Limit
    {
        #region Properties

        public bool IsRequired;

        #endregion

        #region Methods

        public abstract bool Test(object testMe);
        public abstract bool Fix(ref object fixMe);

        #endregion

        #region Constructors

        public Limit(bool isRequired)
        {
            IsRequired = isRequired;
        }

        #endregion

        public virtual string ToJSON()
        {
            string json = "{";

            if (IsRequired)
            {
                json += "\"required\":true";
            }

            return json + "}";
        }

        public static string ModifyJSONForAdding(string baseJSON)
        {
            // Drops the closing brace so a subclass can append more keys and close the object
            // itself; "{\"required\":true}" becomes "{\"required\":true". This relies on baseJSON
            // ending in "}".
            return baseJSON.Substring(0, baseJSON.Length-1);
        }
        public static void ModifyJSONAddComma(ref string json)
        {
            // A length of 1 means only "{" is present, so no key has been written yet and a comma
            // would produce invalid JSON.
            if (json.Length > 1)
                json = json + ",";
        }
    }

    #endregion

    #region Generic Base Limit

    /// <summary>
    /// Typed layer that rejects a null value when required and rejects any value not of type T
    /// before calling the typed overloads.
    /// </summary>
    public abstract class Limit<T> : Limit
    {
        #region Base Methods
        public sealed override bool Test(object testMe)
        {
            // if the value is null and it's required then fix doesn't succeed (duh), but
            //  if it isn't required it should be fine
            if (testMe == null && IsRequired) return false;
            // if for some reason passed in the wrong type, we should return "fix failed"
            if (testMe != null && !(testMe is T)) return false;
            // A null cannot be unboxed to a value type, so it is accepted here as "not required"
            // instead of reaching the cast below.
            if (testMe == null && typeof(T).IsValueType)
                return true;

            return Test((T)testMe);
        }

        public sealed override bool Fix(ref object fixMe)
        {
            // if the value is null and it's required then fix doesn't succeed (duh), but
            //  if it isn't required it should be fine
            if (fixMe == null && IsRequired) return false;
            // if for some reason passed in the wrong type, we should return "fix failed"
            if (fixMe != null && !(fixMe is T)) return false;
            if (fixMe == null && typeof(T).IsValueType)
                return true;
            // The typed Fix works on a local copy, so the result is written back to the ref
            // argument even when success is false.
            T value = (T)fixMe;
            bool success = Fix(ref value);
            fixMe = value;
            return success;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Only checks the required rule. Subclasses call this first and then apply their own
        /// limits.
        /// </summary>
        public virtual bool Test(T testMe)
        {
            // if the value is null and it's required then test fix doesn't succeed (duh), but
            //  if it isn't required it should be fine
            if (testMe == null && IsRequired) return false;

            return true;
        }

        public virtual bool Fix (ref T fixMe)
        {
            // if the value is null and it's required then test fix doesn't succeed (duh), but
            //  if it isn't required it should be fine
            if (fixMe == null && IsRequired) return false;

            return true;
        }

        #endregion

        #region Constructors

        public Limit(bool isRequired) : base(isRequired) { }

        #endregion
    }

    #endregion

    #region Length Limit

    /// <summary>
    /// Text rule with optional minimum and maximum lengths. A null length means no limit on that
    /// side.
    /// </summary>
    public class LengthLimit : Limit<string>
    {
        #region Properties

        protected int? MinimumLength;
        protected int? MaximumLength;

        #endregion

        #region Constructors

        public LengthLimit (bool isRequired) : base(isRequired) { }

        public LengthLimit(bool isRequired, int? minLength, int? maxLength) : base(isRequired)
        {
            MinimumLength = minLength;
            MaximumLength = maxLength;
        }

        #endregion

        public override bool Test(string testMe)
        {
            // test the base checks; if null and required
            if (!base.Test(testMe)) return false;
            // if it's null the base check is done (null test passes if it isn't required)
            if (testMe == null) return true;

            // check the minimum and maximum length to make sure they're not out of wack
            if (MinimumLength.HasValue && MaximumLength.HasValue && MinimumLength.Value > MaximumLength.Value)
                return false;
            // verify the string is the minimum length
            if (MinimumLength.HasValue && testMe.Length < MinimumLength.Value) return false;

            // find out if we're too long
            if (MaximumLength.HasValue && testMe.Length > MaximumLength.Value) return false;

            // phew passed everything, this one is fine
            return true;
        }

        public override bool Fix(ref string fixMe)
        {
            // test the base checks; if null and required
            if (!base.Test(fixMe)) return false;
            // if it's null the base check is done (null test passes if it isn't required)
            if (fixMe == null) return true;

            // check the minimum and maximum length to make sure they're not out of wack
            if (MinimumLength.HasValue && MaximumLength.HasValue && MinimumLength.Value > MaximumLength.Value)
                return false;
            // verify the string is the minimum length
            if (MinimumLength.HasValue && fixMe.Length < MinimumLength.Value) return false;

            // if we're longer than the maximum, cut away at it until we're not!
            if (MaximumLength.HasValue && fixMe.Length > MaximumLength.Value)
                fixMe = fixMe.Substring(0, MaximumLength.Value);

            // phew passed everything, this one is fine
            return true;
        }

        public override string ToJSON ()
        {
            // With required, min 2 and no max this yields {"required":true,"minlength":2}; with no
            // settings at all it yields {}.
            string json = Limit.ModifyJSONForAdding(base.ToJSON());

            if (MinimumLength.HasValue)
            {
                Limit.ModifyJSONAddComma(ref json);
                json += "\"minlength\":"+MinimumLength.Value;
            }

            if (MaximumLength.HasValue)
            {
                Limit.ModifyJSONAddComma(ref json);
                json += "\"maxlength\":" + MaximumLength.Value;
            }

            return json + "}";
        }
    }

    #endregion

    #region Range Limit
    /// <summary>
    /// Range rule for comparable values. Each bound is optional and can be inclusive or exclusive.
    /// DateTime ranges are written with date-specific JSON keys.
    /// </summary>
    public class RangeLimit<T> : Limit<T> where T : IComparable
    {
        #region Properties

        /// <summary>
        /// The minimum value and whether or not its inclusive
        /// </summary>
        protected Tuple<Func<T>, bool> Minimum;

        /// <summary>
        /// The maximum value and whether or not its inclusive
        /// </summary>
        protected Tuple<Func<T>, bool> Maximum;

        #endregion

        #region Constructors
        public RangeLimit(bool isRequired) : base(isRequired) { }
        public RangeLimit (bool isRequired, T min, bool isMinInclusive, T max, bool isMaxInclusive) : base(isRequired)
        {
            SetMinimumLimit(min, isMinInclusive);
            SetMaximumLimit(max, isMaxInclusive);
        }

        public RangeLimit (bool isRequired, Func<T> min, bool isMinInclusive, Func<T> max, bool isMaxInclusive) : base(isRequired)
        {
            SetMinimumLimit(min, isMinInclusive);
            SetMaximumLimit(max, isMaxInclusive);
        }
        #endregion

        #region Private Methods

        private Tuple<Func<T>, bool> CreateTuple (T value, bool isInclusive)
        {
            // A null value clears that bound instead of storing a function that returns null. For
            // value types T this never happens.
            if (value == null) return null;
            // The lambda captures the fixed value so both kinds of bound share one shape. A Func
            // passed by the caller is invoked on every Fix or ToJSON, so a bound such as the
            // current date stays current.
            return new Tuple<Func<T>, bool>(() => value, isInclusive);
        }

        private Tuple<Func<T>, bool> CreateTuple (Func<T> value, bool isInclusive)
        {
            if (value == null) return null;
            return new Tuple<Func<T>, bool>(value, isInclusive);
        }

        #endregion

        #region Methods

        public void SetMinimumLimit (T value, bool isInclusive)
        {
            Minimum = CreateTuple(value, isInclusive);
        }

        public void SetMinimumLimit (Func<T> value, bool isInclusive)
        {
            Minimum = CreateTuple(value, isInclusive);
        }

        public void SetMaximumLimit(T value, bool isInclusive)
        {
            Maximum = CreateTuple(value, isInclusive);
        }

        public void SetMaximumLimit(Func<T> value, bool isInclusive)
        {
            Maximum = CreateTuple(value, isInclusive);
        }

        #endregion

        public override bool Fix (ref T fixMe)
        {
            // test the base checks; if null and required
            if (!base.Test(fixMe)) return false;
            // if it's null the base check is done (null test passes if it isn't required)
            if (fixMe == null) return true;

            // make sure the minimum and maximum are right, if have both
            if (Minimum != null && Maximum != null)
                if (Minimum.Item1().CompareTo(Maximum.Item1()) > 0 || (Minimum.Item1().CompareTo(Maximum.Item1()) == 0 && (!Minimum.Item2 || !Maximum.Item2)))
                    return false;
   
            // make sure our value passes the minimum
            if (Minimum != null)
            {
                // get the minimum value
                T min = Minimum.Item1();
                // compare to the fixme value
                int comp = fixMe.CompareTo(min);
                // if we're out of bounds
                if(comp < 0 || (!Minimum.Item2 && comp == 0))
                {
                    // if we can modify the 'fixme' value to pass - then do so
                    if (Minimum.Item2) fixMe = min;
                    // otherwise return false for failure
                    else return false;
                }
            }

            // make sure our value passes the maximum
            if (Maximum != null)
            {
                // get the maximum value
                T max = Maximum.Item1();
                // compare to the fixme value
                int comp = fixMe.CompareTo(max);
                // if we're out of bounds
                if (comp > 0 || (!Maximum.Item2 && comp == 0))
                {
                    // if we can modify the 'fixme' value to pass - then do so
                    if (Maximum.Item2) fixMe = max;
                    // otherwise return false for failure
                    else return false;
                }
            }

            // phew, we passed all the checks up there okay, return success!
            return true;
        }

        /// <summary>
        /// Passes only a value that Fix would accept unchanged.
        /// </summary>
        public override bool Test(T testMe)
        {
            T fixedValue = testMe;
            return Fix(ref fixedValue) && (testMe == null || testMe.CompareTo(fixedValue) == 0);
        }

        public override string ToJSON()
        {
            string json = Limit.ModifyJSONForAdding(base.ToJSON());

            // if we have at least one limit set
            if(Minimum != null || Maximum != null)
            {
                // prefixes for the specific type
                string rangePrefix = "range", minPrefix = "min", maxPrefix = "max", exclPrefix = "exclude";

                // if it's a datetime object - they look different.. :\
                bool isDate = typeof(T).Equals(typeof(DateTime));
                // DateTime uses its own key names so the browser side can compare the values as
                // dates.
                if(isDate)
                {
                    rangePrefix = "dateRange";
                    minPrefix = "dateMin";
                    maxPrefix = "dateMax";
                    exclPrefix = "dateExclude";
                }

                // the representation of the minimum and maximum unless not set in which case they're null
                Tuple<string, bool> min = null;
                Tuple<string, bool> max = null;

                // if the minimum is set - make it!
                if (Minimum != null)
                {
                    if (isDate)
                    {
                        // Dates are quoted JSON strings, and only the day is kept. A time-of-day
                        // part is not emitted.
                        min = new Tuple<string, bool>(String.Format("\"{0:yyyy-MM-dd}\"", Minimum.Item1()), Minimum.Item2);
                    }
                    else
                    {
                        min = new Tuple<string, bool>(Minimum.Item1().ToString(), Minimum.Item2);
                    }
                }

                // if the maximum is set - make it!
                if (Maximum != null)
                {
                    // for dates - put them in quotes (us js people)
                    if (isDate)
                    {
                        max = new Tuple<string, bool>(String.Format("\"{0:yyyy-MM-dd}\"", Maximum.Item1()), Maximum.Item2);
                    }
                    // otherwise just plain old toString
                    else
                    {
                        max = new Tuple<string, bool>(Maximum.Item1().ToString(), Maximum.Item2);
                    }
                }

                // concatenate the valid types in order, min then max
                Limit.ModifyJSONAddComma(ref json);
                // The outer check guarantees at least one bound, so the final else is reached only
                // when max alone is set.
                if(min != null && max != null)
                {
                    json += String.Format("\"{0}\":[{1},{2}]", rangePrefix, min.Item1, max.Item1);
                }
                else if(min != null)
                {
                    json += String.Format("\"{0}\":{1}", minPrefix, min.Item1);
                }
                else
                {
                    json += String.Format("\"{0}\":{1}", maxPrefix, max.Item1);
                }

                // if the min or max is exclusive, we also need the exclude array! let's see if we need that..
                List<string> exclusions = new List<string>();

                // if the min exists and is exclusive
                if (min != null && !min.Item2) exclusions.Add(min.Item1);

                // and the same for the max!
                if (max != null && !max.Item2) exclusions.Add(max.Item1);

                // print the "exclude" part of json if there are any exclusions to be printed...
                if(exclusions.Count > 0)
                {
                    // open the exclusion array
                    json += String.Format(",\"{0}\":[", exclPrefix);

                    // loop through and write out the json..
                    for (int i = 0; i < exclusions.Count; i++)
                    {
                        // add a comma on the 2nd etc to separate each individual exclusion..
                        if (i > 0) json += ",";
                        // add this exclusion, finally!
                        json += exclusions[i];
                    }

                    // close the exclusion array
                    json += "]";
                }
            }

            // Restores the brace removed by ModifyJSONForAdding.
            json += "}";
            return json;
        }
        
    }
    #endregion
}
