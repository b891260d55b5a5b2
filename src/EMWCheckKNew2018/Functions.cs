using System;
using System.IO;
using System.Reflection;
using static EMVCheckKNew2018.Global;

namespace EMWCheckKNew2018
{
    public static class Functions
    {
        #region Перекодировки
        /// <summary>
        /// Конвертирует массив байт размера <paramref name="len"/>, начиная с позиции <paramref name="offset"/> в строку, завершенную '\0'
        /// </summary>
        /// <param name="arr">Исходный массив байт</param>
        /// <param name="offset">Смещение</param>
        /// <param name="len">Длина</param>
        /// <returns>Результирующая строка</returns>
        public static string ByteArrayCStrToString( byte[] arr, int offset, int len )
        {
            var result = ByteArrayToString( arr, offset, len );
            // The text is cut at the first '\0'; with none, all len bytes are kept.
            var pos = result.IndexOf( '\0' );

            if( pos >= 0 ) result = result.SubstringN( 0, pos );

            return result;
        }

        /// <summary>
        /// Конвертирует HEX строку в строку бит
        /// </summary>
        /// <param name="hexString">Строка HEX</param>
        /// <returns>Битовая строка</returns>
        public static string HexStringToBitString( string hexString )
        {
            var result = "";

            if( hexString != null )
            {
                // Each hex digit becomes four bits, so "A5" gives "10100101". Only 0-9 and
                // uppercase A-F are mapped; any other character adds nothing and shortens the
                // result. Null gives "".
                for( var index = 0; index < hexString.Length; index++ )
                {
                    switch( hexString[ index ] )
                    {
                        case '0':
                            result += "0000";
                            break;

                        case '1':
                            result += "0001";
                            break;

                        case '2':
                            result += "0010";
                            break;

                        case '3':
                            result += "0011";
                            break;

                        case '4':
                            result += "0100";
                            break;

                        case '5':
                            result += "0101";
                            break;

                        case '6':
                            result += "0110";
                            break;

                        case '7':
                            result += "0111";
                            break;

                        case '8':
                            result += "1000";
                            break;

                        case '9':
                            result += "1001";
                            break;

                        case 'A':
                            result += "1010";
                            break;

                        case 'B':
                            result += "1011";
                            break;

                        case 'C':
                            result += "1100";
                            break;

                        case 'D':
                            result += "1101";
                            break;

                        case 'E':
                            result += "1110";
                            break;

                        case 'F':
                            result += "1111";
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Конвертирует битовую строку в строку HEX
        /// </summary>
        /// <param name="bitString">Битовая строка</param>
        /// <returns>Строка в HEX формате</returns>
        public static string BitStringToHexString( string bitString )
        {
            var result = "";

            if( bitString != null )
            {
                while( bitString.Length % 4 != 0 ) bitString = "0" + bitString;

                // The input was left-padded with zeros to a multiple of four, so "101" reads as
                // "0101" and gives "5". Any character other than '1' counts as a zero bit, and
                // null or empty gives "".
                var value = 0;

                for( var index = 4; index <= bitString.Length; index += 4 )
                {
                    value = 0;
                    var s = bitString.SubstringN( index - 4, 4 );

                    for( var subindex = 3; subindex >= 0; subindex-- )
                    {
                        if( s[ subindex ] == '1' ) value += ( int )Math.Pow( 2, 3 - subindex );
                    }

                    result +=  value.ToString("X");
                }
            }

            return result;
        }

        /// <summary>
        /// Конвертирует массив байт, вырезанный из буфера, в строку
        /// </summary>
        /// <param name="buff">Буфер</param>
        /// <param name="a">Формат ISO 8859-n, например, 1-13</param>
        /// <returns>Результирующая строка</returns>
        public static string ByteArrayToASCII( byte[] buff, string a )
        {
            // a is the ISO-8859 part number in decimal, so "5" selects ISO-8859-5. Null falls back
            // to ISO-8859-1, and a non-numeric a throws FormatException.
            if( a != null ) return System.Text.Encoding.GetEncoding( "ISO-8859-" + System.Convert.ToInt32( a, 10 ).ToString() ).GetString( buff );
            else return System.Text.Encoding.GetEncoding( "ISO-8859-1" ).GetString( buff );
        }

        /// <summary>
        /// Конвертирует строку HEX в массив байт
        /// </summary>
        /// <param name="HexString">Строка HEX</param>
        /// <returns>Массив байт</returns>
        public static byte[] HexStringToByteArray( string HexString )
        {
            var str = HexString.Trim();
            // Spaces anywhere are dropped, so "0A 1B" gives {0x0A, 0x1B}. An odd digit count after
            // that throws FormatException, and null input throws before any check.
            str = str.Replace( " ", "" );
            var newStringLength = str.Length / 2;

            if( str.Length % 2 == 1 )
                throw new System.FormatException( "Строка должна быть четной : " + HexString );

            var bytes = new byte[ newStringLength ];

            for( var loop = 0; loop < newStringLength; loop++ )
            {
                bytes[ loop ] = System.Convert.ToByte( str.SubstringN( 2 * loop, 2 ), 16 );
            }

            return bytes;
        }

        /// <summary>
        /// Two digits is only a minimum, so 300 gives "12C".
        /// </summary>
        public static string IntToHexString( int x ) => x.ToString("X2");

        /// <summary>
        /// Конвертирует строку формата HEX в целочисленное Int32-значение
        /// </summary>
        /// <param name="hex">Входная строка в формате Hex</param>
        /// <returns>Результирующее целочисленное Int-значение</returns>
        public static int HexStringToInt( string hex )
        {
            try
            {
                // Any parse failure returns -1, which is also what "FFFFFFFF" parses to, so -1
                // alone does not signal an error.
                return System.Convert.ToInt32( hex, 16 );
            }
            catch
            {
                return -1;
            }
        }

        public static string SetParity( string hex )
        {
            // Forces odd parity on every byte by flipping the lowest bit when the count of set
            // bits is even. "00" becomes "01", "01" stays "01", and "03" becomes "02". Input needs
            // an even count of hex digits so each pair yields the eight bits read at temp[7].
            var result = "";

            for( var loop = 0; loop < hex.Length; loop += 2 )
            {
                // ToUpper is required because HexStringToBitString skips lowercase digits.
                var temp = HexStringToBitString( hex.SubstringN( loop, 2 ).ToUpper() );
                var count = 0;

                for( var f = 0; f < temp.Length; f++ )
                {
                    if( temp[ f ] == '1' ) count++;
                }

                if( count % 2 == 0 )
                {
                    if( temp[ 7 ] == '1' )
                        temp = temp.SubstringN( 0, 7 ) + "0";
                    else
                        temp = temp.SubstringN( 0, 7 ) + "1";
                }

                result += BitStringToHexString( temp );
            }

            return result;
        }

        /// <summary>
        /// Преобразует массив байт в в строку HEX
        /// </summary>
        /// <param name="hex">Массив байт</param>
        /// <returns>Строка в формате HEX</returns>
        public static string ByteArrayToHexString( byte[ ] hex ) => hex == null ? null : ByteArrayToHexString( hex, 0, hex.Length );

        /// <summary>
        /// Преобразует массив байт размера <paramref name="len"/> из массива <paramref name="hex"/>, начиная с позиции <paramref name="offset"/> в строку HEX
        /// </summary>
        /// <param name="hex">Массив байт</param>
        /// <param name="len">Длина</param>
        /// <param name="offset">Начальная позиция</param>
        /// <returns>Строка в формате HEX</returns>
        public static string ByteArrayToHexString( byte[ ] hex, int offset, int len )
        {
            // Null gives "" here but null from the single-argument overload. For example, {0x0A,
            // 0xFF} gives "0AFF".
            var result = new System.Text.StringBuilder("");

            if( hex == null )
                return result.ToString();

            if( offset < 0 || len < 0 || offset + len > hex.Length )
                throw new ArgumentOutOfRangeException( "Position is out of range" );

            for( var i = 0; i < len; i++ )
                result.AppendFormat( "{0:X2}", hex[offset + i] );

            return result.ToString();
        }

        public static byte[] StringToByteArray( String s )
        {
            // Each char keeps only its low eight bits, so this inverts ByteArrayToString only for
            // chars up to U+00FF. No text encoding is applied, and null throws.
            var len = s.Length;
            var data = new byte[ len ];

            for( var loop = 0; loop < len; loop++ )
                data[loop] = (byte)s[loop];

            return data;
        }


        /// <summary>
        /// Преобразует весь массив байт в строку
        /// </summary>
        /// <param name="arr">Массив байт</param>
        /// <returns>Результирующая строка</returns>
        public static string ByteArrayToString( byte[ ] arr ) => ByteArrayToString( arr, 0, arr.Length );

        /// <summary>
        /// Преобразует массив байт размера <paramref name="len"/> в строку
        /// </summary>
        /// <param name="arr">Массив байт</param>
        /// <param name="offset">Смещение</param>
        /// <param name="len">Длина</param>
        /// <returns>Результирующая строка</returns>
        public static string ByteArrayToString( byte[ ] arr, int offset, int len )
        {
            var str = "";

            // Each byte becomes the char with the same code (0..255), with no text encoding.
            for( var loop = 0; loop < len; loop++ )
                str = str + ( ( char ) arr[ offset + loop ] );

            return str;
        }
        #endregion

        /// <summary>
        /// Преобразует целое значение в строку HEX согласно формату TLV
        /// </summary>
        /// <param name="length">Исходное целочисленное значение</param>
        /// <returns>Строка HEX в формате TLV</returns>
        public static string ConvertLengthToTlvFormat( int length )
        {
            // BER length encoding: 0..127 in one byte, 81 plus one byte up to 255, 82 plus two
            // bytes up to 65535, 83 plus three bytes up to 16777215. For example, 200 gives "81C8"
            // and 300 gives "82012C". Larger values give an empty string.
            string result = "";

            if (length <= 127)
                result = length.ToString("X02");
            else
            {
                if (length <= 255)
                    result = "81" + length.ToString("X02");
                else
                {
                    if (length <= 65535)
                        result = "82" + length.ToString("X04");
                    else
                    {
                        if (length <= 16777215)
                            result = "83" + length.ToString("X06");
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Преобразует целое значение в строку HEX согласно формату DGI
        /// </summary>
        /// <param name="length">Исходное целочисленное значение</param>
        /// <returns>Строка HEX в формате DGI</returns>
        public static string ConvertLengthToDgiFormat( int length )
        {
            // DGI length is one byte up to 254. FF marks the three-byte form, so 255 already gives
            // "FF00FF" and 300 gives "FF012C". Above 65535 it throws.
            string result = "";

            if (length <= 254)
                result = length.ToString("X02");
            else
            {
                if (length <= 65535)
                    result = "FF" + length.ToString("X04");
                else
                    throw new Exception("Неверная длина DGI : " + length.ToString());
            }

            return result;
        }

        /// <summary>
        /// Получает длину TLV-тэга из входного массива со смещением
        /// </summary>
        /// <param name="buffer">Входной массив байт размером с TLV-тэг</param>
        /// <param name="offset">Смещение</param>
        /// <returns>Длина TLV-тэга</returns>
        public static uint GetTlvLength( byte[] buffer, ref uint offset )
        {
            // Длина тэга из первого байта
            uint result = buffer[offset];
            // Offset is advanced past every length byte, so the caller's offset then points at the
            // value. For example, 82 01 2C returns 300 and moves offset by 3.
            offset++;

            // Длина кодируетcя одним байтом
            if( result < 128 ) return result;

            // Длина кодируется двумя-тремя-четырьмя байтами
            if (result == 128)
                return result;

            // Первый байт - это длина длины
            var len = result & 0x0f;

            result = 0;

            for( var j = 0; j < len; j++ )
            {
                result = ( result << 8 ) + buffer[ offset ];
                offset++;
            }
            return result;
        }

        /// <summary>
        /// Возвращает значение тэга из TLV-объекта
        /// </summary>
        /// <param name="TLV">Массив, содержащий TLV-объект</param>
        /// <param name="Offset">Смещение в массиве</param>
        /// <param name="Len">Длина TLV-объекта</param>
        /// <param name="sTag">Запрашиваемый тэг</param>
        /// <returns>Значение тэга</returns>
        public static byte[] TLV_GetValue(byte[ ] TLV, int Offset, int Len, string sTag )
        {
            var tag = HexStringToByteArray( sTag );
            // From here Len is an exclusive end index, not a length.
            Len = Len + Offset;

            for( var sPos = Offset; sPos < Len; )
            {
                // A zero byte where a tag should start ends the search with null, so zero padding
                // after the data is not parsed.
                if( TLV[ sPos ] == 0 ) return null;

                int lenTag;

                // Low five bits all set mean the tag continues into following bytes, each with bit
                // 0x80 set except the last. For example, 9F 02 is a two-byte tag.
                if( 0x1F == ( TLV[ sPos ] & 0x1F ) )
                {
                    for( lenTag = 2; sPos + lenTag - 1 < Len; lenTag++ )
                    {
                        if( ( TLV[ sPos + lenTag - 1 ] & 0x80 ) == 0 || 0x1F == TLV[ sPos ] ) break;
                    }
                }
                else
                    lenTag = 1;

                var lenValue = 0;
                var pData = sPos + lenTag;
                int sData;

                // Short form has bit 0x80 clear and the byte itself is the length (0..127). Long
                // form: the low seven bits give the count of big-endian length bytes that follow,
                // so 82 01 2C is 300.
                if( ( TLV[ pData ] & 0x80 ) == 0 )
                {
                    lenValue = TLV[ pData ];
                    sData = pData + 1;
                }
                else
                {
                    var len = TLV[ pData ] & 0x7F;

                    // More than four length bytes cannot fit an int, so the element is treated as
                    // unreadable.
                    if( len > 4 ) return null;

                    lenValue = 0;

                    for( int i = 0; i < len; i++ )
                    {
                        lenValue <<= 8;
                        lenValue += ( TLV[ pData + 1 + i ] & 0xFF );
                    }

                    sData = pData + 1 + len;
                }

                // A hit needs the requested tag to have the same byte count as the tag in the
                // data. Its first byte must match, and for longer tags its second byte too.
                if( tag.Length == lenTag && tag[ 0 ] == TLV[ sPos ] && ( lenTag == 1 ||  ( tag[ 1 ] == TLV[ sPos + 1 ] ) ) )
                {
                    var buffer = new byte[ lenValue ];
                    Array.Copy( TLV, sData, buffer, 0, lenValue );
                    return buffer;
                }

                // Bit 0x20 of the first tag byte marks a constructed object, so its value is
                // searched as nested TLV before moving on. A nested match wins over later
                // siblings.
                if( ( TLV[ sPos ] & 0x20 ) != 0 )
                {
                    var res = TLV_GetValue( TLV, sData, lenValue, sTag );
                    if( res != null ) return res;
                }

                sPos = sData + lenValue;
            }

            return null;
        }

        /// <summary>
        /// Возвращает значение тэга из TLV-объекта
        /// </summary>
        /// <param name="TLV">Массив, содержащий TLV-объект</param>
        /// <param name="Offset">Смещение в массиве</param>
        /// <param name="Len">Длина TLV-объекта</param>
        /// <param name="lenLen">Длина длины</param>
        /// <param name="lenValue">Длина значения</param>
        /// <param name="Value">Значение, если длины полностью помещаются в буфер, иначе - null</param>
        /// <returns>Значение тэга</returns>
        public static byte[] TLV_GetTag(byte[] TLV, int Offset, int Len, out int lenLen, out int lenValue, out byte[] Value )
        {
            byte[] result = null;

            lenLen = 0;
            lenValue = 0;
            Value = null;
            Len = Len + Offset;

            for( var sPos = Offset; sPos < Len; )
            {
                if( TLV[ sPos ] == 0 ) return null;

                int lenTag;

                if( ( TLV[ sPos ] & 0x1F ) == 0x1F )
                {
                    for( lenTag = 2; sPos + lenTag - 1 < Len; lenTag++ )
                    {
                        if( ( TLV[ sPos + lenTag - 1 ] & 0x80 ) == 0 || 0x1F == TLV[ sPos ] )
                            break;
                    }
                }
                else
                    lenTag = 1;

                var pData = sPos + lenTag;
                int sData;

                if( ( TLV[ pData ] & 0x80 ) == 0 )
                {
                    lenValue = TLV[ pData ];
                    sData = pData + 1;
                }
                else
                {
                    var len = TLV[ pData ] & 0x7F;

                    if( len > 4 ) return null;

                    lenValue = 0;

                    for( int i = 0; i < len; i++ )
                    {
                        lenValue <<= 8;
                        lenValue += ( TLV[ pData + 1 + i ] & 0xFF );
                    }

                    sData = pData + 1 + len;
                }

                // lenLen counts every length byte: 1 for short form, 1 + n for long form, so 82 01
                // 2C gives 3.
                lenLen = sData - pData;
                result = new byte[ lenTag ];
                Array.Copy( TLV, sPos, result, 0, lenTag );

                if( result.Length == lenTag && result[ 0 ] == TLV[ sPos ] )
                {
                    if( lenTag == 1 || ( ( result[ 1 ] == TLV[ sPos + 1 ] ) ) ) // Тэг найден
                    {
                        // When the value runs past the end of the buffer, Value stays null but the
                        // tag and both lengths are still returned, letting a caller detect a
                        // truncated element.
                        if( sData + lenValue <= Len ) // Значение целиком в буфере
                        {
                            Value = new byte[ lenValue ];
                            Array.Copy( TLV, sData, Value, 0, lenValue );
                        }
                    }
                }

                break;
            }


            return result;
        }

        /// <summary>
        /// Преобразует целочисленное значение валидное в uint в формат массива байт
        /// </summary>
        /// <param name="value">Входное значение</param>
        /// <returns>Массив байт</returns>
        public static byte[] UintToByteArray( uint value )
        {
            // Big-endian in four bytes, so 300 gives {00, 00, 01, 2C}. Stopping early leaves the
            // leading bytes at their initial zero.
            var result = new byte[ 4 ];

            for( var subindex = 3; subindex >= 0; subindex-- )
            {
                result[ subindex ] = ( byte )( value % 256 );
                if( value < 256 ) break;
                value /= 256;
            }

            return result;
        }

        /// <summary>
        /// Преобразует целочисленное значение валидное в uint в формат массива байт
        /// </summary>
        /// <param name="value">Входное значение</param>
        /// <returns>Массив байт</returns>
        public static byte[] UshortToByteArray( ushort value )
        {
            // Big-endian in two bytes, so 300 gives {01, 2C}.
            var result = new byte[ 2 ];

            for( var subindex = 1; subindex >= 0; subindex-- )
            {
                result[ subindex ] = ( byte )( value % 256 );
                if( value < 256 ) break;
                value /= 256;
            }

            return result;
        }

        /// <summary>
        /// Преобразует массив байт заданной длины из указанной позиции в значение типа uint
        /// </summary>
        /// <param name="data">Исходный массив байт</param>
        /// <param name="startPosition">Начальная позиция</param>
        /// <param name="length">Длина</param>
        /// <returns>Результирующее значение</returns>
        public static uint ByteArrayToUint( byte[ ] data, uint startPosition, uint length )
        {
            if( data == null )
                throw new ArgumentNullException( "data" );

            if( length == 0 || length > 4 )
                throw new ArgumentOutOfRangeException( "length" );

            if( data.Length < startPosition + length )
                throw new ArgumentOutOfRangeException( "data.Length" );

            uint result = 0;

            // Big-endian, so {01, 2C} gives 300.
            for( var index = 0; index < length; index++ )
                result = result * 256 + data[ startPosition + index ];

            return result;
        }

        /// <summary>
        /// Перекодирует массив байт в значение типа uint
        /// </summary>
        /// <param name="data">Массив байт</param>
        /// <returns>Результирующее значение</returns>
        public static uint ByteArrayToUint(byte[] data) => ByteArrayToUint(data, 0, (data.Length > 4) ? 4 : (uint)data.Length);

        /// <summary>
        /// With reverse the bytes are read little-endian, so {2C, 01} gives 300. The copy leaves
        /// the caller's array unchanged. Longer arrays contribute their last four bytes, since only
        /// the first four of the reversed copy are read.
        /// </summary>
        public static uint ByteArrayToUint(byte[] data, bool reverse)
        {
            if (!reverse)
                return ByteArrayToUint(data);
            byte[] temp = new byte[data.Length];
            Array.Copy(data, temp, data.Length);
            Array.Reverse(temp);
            return ByteArrayToUint(temp);
        }


        /// <summary>
        /// Перекодирует массив байт в значение типа ushort
        /// </summary>
        /// <param name="data">Массив байт</param>
        /// <returns>Результирующее значение</returns>
        public static uint ByteArrayToUshort( byte[ ] data )
        {
            if( data == null )
                throw new ArgumentNullException( "data" );

            if( data.Length == 0 || data.Length > 2 )
                throw new ArgumentOutOfRangeException( "data.Length" );

            ushort result = 0;

            // One or two bytes, big-endian, so {01, 2C} gives 300.
            for( var index = 0; index < data.Length; index++ )
                result = ( ushort )( result * 256 + data[ index ] );

            return result;
        }

        /// <summary>
        /// Проверяет входную строку на соответствие формату Нех
        /// </summary>
        /// <param name="tag">Входная строка</param>
        /// <param name="name">Имя переменной входной строки</param>
        public static void CheckHex( string tag, string name )
        {
            // Digits are accepted in either case. An empty string passes and null throws.
            if (tag.Length % 2 != 0)
                throw new Exception("Неверная длина тэга в поле '" + name + "'");
            else
            {
                var hex = tag;
                for (int f = 0; f < hex.Length; f++)
                {
                    if (!Uri.IsHexDigit(hex[f]))
                    {
                        throw new Exception("Тэг в поле '" + name + "' должен быть в формате Hex");
                    }
 
                }
            }
        }

        public static int ToIntHex(this string s)
        {
            var result = -1;

            // Decimal is tried before hex, so "10" gives 10, not 16. Only strings that fail as
            // decimal, such as "1A" (26), are read as hex.
            try
            {
                result = int.Parse( s );
            }
            catch
            {
                try
                {
                    result = Convert.ToInt32( s, 0x10 );
                }
                catch
                {
                    throw new Exception( "Неверный формат входной строки" );
                }
            }

            return result;
        }

        public static object LoadDll( string dllName, string className )
        {
            if( dllName.Length <= 0 ) throw new Exception( "Не задано наименование dll." );
            if( className.Length <= 0 ) throw new Exception( "Не задано наименование класса." );

            // The dll is looked up next to the executing assembly, not in the current directory,
            // using a Windows path separator. className needs the full name including namespace,
            // and the type needs a public parameterless constructor.
            var exePathFileName = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
            var dllPathFileName = string.Format( @"{0}\{1}", exePathFileName, dllName );

            var dll = Assembly.LoadFrom( dllPathFileName );
            if( dll == null ) throw new Exception( $"Невозможно загрузить модуль {dllName}" );

            var obj = dll.CreateInstance( className );

            if ( obj == null )
                throw new Exception( $"Невозможно создать экземляр класса {className}" );

            return obj;
        }

    }
}
