using System;
using System.Xml.Serialization;

namespace lorriRo.XML
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public enum copter
    {

        [System.Xml.Serialization.XmlEnumAttribute("")]
        Item,

        N,

        Y,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public enum useraction
    {

        [System.Xml.Serialization.XmlEnumAttribute("")]
        Item,

        [System.Xml.Serialization.XmlEnumAttribute(" ")]
        Item1,

        A,

        C,

        D,
    }

}
