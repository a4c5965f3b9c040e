/*
 * A message carrying one named setting and its value, plus an IsSecure flag. The two-argument
 * constructor leaves IsSecure false. When read through MessageSerializer, the value's runtime type
 * must pass the binder's allow-list.
 */
using System;

namespace ducapi
{
    [Serializable]
    class DucSettingMessage : DucMessage
    {
        public string PropertyName;
        public object PropertyObject;
        public bool IsSecure;
        public DucSettingMessage (string propertyName, object propertyObj)
        {
            PropertyName = propertyName;
            PropertyObject = propertyObj;
        }

        public DucSettingMessage (string propertyName, object propertyObj, bool isSecure)
        {
            IsSecure = isSecure;
            PropertyName = propertyName;
            PropertyObject = propertyObj;
        }
    }

}
