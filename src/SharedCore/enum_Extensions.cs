/*
 * Two attributes tag enum members with description text or a payload flag. The extension methods
 * read them back through reflection. When a member lacks the attribute, ToDescription falls back
 * to the value's name and HasPayload to false.
 */
using System;
using System.Reflection;

namespace SharedCore
{
    public class EnumDescription : System.Attribute
    {
        /*
         * Use: to give descriptions to enums
         * Declare: 
         *  [EnumDescription("Description string")]
         *  VALUE,
         * to retrieve:
         * enumValue.ToDescription();
         */
        private string _text;
        public string Text
        {
            get
            {
                return _text;
            }
        }

        public EnumDescription(string text)
        {
            _text = text;
        }
    }

    public class EnumMessagePayload : System.Attribute
    {
        /*
         * Use: indicates that the member has an attached message payload
         * Declare:
         *  [EnumMessagePayload(true)]
         *  VALUE,
         *  to retrieve:
         *  enumValue.HasPayload();
        */
        private bool _bHasPayload;
        public bool HasPayload
        {
            get
            {
                return _bHasPayload;
            }
        }

        public EnumMessagePayload(bool HasPayload)
        {
            _bHasPayload = HasPayload;
        }
    }

    public static class EnumExtensions
    {
        /*
         * Enum extension methods-
         * Usage: To retrieve EnumDescription or EnumMessagePayload attributes.
         */
        public static string ToDescription(this Enum enumeration)
        {
            // The member is looked up by ToString(). A value that is not a single named member,
            // such as an undefined number, yields no member, so its plain ToString() text is
            // returned.
            Type type = enumeration.GetType();
            MemberInfo[] memInfo = type.GetMember(enumeration.ToString());
            if (null != memInfo && memInfo.Length > 0)
            {
                // Inherited attributes are ignored, and only the first EnumDescription is used.
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(EnumDescription), false);
                if (null != attrs && attrs.Length > 0)
                {
                    return ((EnumDescription)attrs[0]).Text;
                }
            }
            return enumeration.ToString();
        }

        public static bool HasPayload(this Enum enumeration)
        {
            Type type = enumeration.GetType();
            MemberInfo[] memInfo = type.GetMember(enumeration.ToString());
            if (null != memInfo && memInfo.Length > 0)
            {
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(EnumMessagePayload), false);
                if (null != attrs && attrs.Length > 0)
                {
                    // A member marked with EnumMessagePayload(false) returns false, the same as
                    // one without the attribute.
                    return ((EnumMessagePayload)attrs[0]).HasPayload;
                }
            }
            return false;
        }


    }
}
