// Stand-in for HALCON's HTuple (HalconDotNet), not the real library: a list of numbers or strings
// with the conversions and the indexer that this project calls.
using System;
using System.Collections.Generic;

namespace HalconDotNet
{
    [Serializable]
    public class HTuple
    {
        internal List<object> values = new List<object>();

        public HTuple(params double[] numbers)
        {
            foreach (double number in numbers) values.Add(number);
        }

        public static implicit operator HTuple(double number) => new HTuple(number);

        public static implicit operator HTuple(string text)
        {
            HTuple tuple = new HTuple();
            tuple.values.Add(text);
            return tuple;
        }

        public static implicit operator double(HTuple tuple) => tuple.D;

        public double D => Convert.ToDouble(values[0]);
        public string S => values[0].ToString();
        public int Length => values.Count;
        public int TupleLength() => values.Count;

        /// <summary>One value as a tuple; setting past the end grows the tuple with zeros.</summary>
        public HTuple this[int index]
        {
            get
            {
                HTuple tuple = new HTuple();
                tuple.values.Add(values[index]);
                return tuple;
            }
            set
            {
                while (values.Count <= index) values.Add(0.0);
                values[index] = value.values[0];
            }
        }
    }
}
