using System;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

// DO NOT rename namespace because of serialization
namespace Garviro.Utilities
{
    public static class Char
    {
        public static byte toHex(char c) 
        {
            // The character is compared whole, so one above U+00FF is not a hex char.
            var n = c;
            if (n >= (byte)'0' && n <= (byte)'9')
                return (byte)(n - (byte)'0'); // 8-bit
            if (n >= (byte)'A' && n <= (byte)'F')
                return (byte)(n - (byte)'7');
            if (n >= (byte)'a' && n <= (byte)'f')           
                return (byte)(n - (byte)'W');                      
            return Operators.FailWith<byte>("not a hex char");
        }
    }
}
