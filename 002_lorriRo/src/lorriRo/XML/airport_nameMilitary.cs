using System;
using System.Xml;
using System.Xml.Serialization;

namespace lorriRo.XML
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public enum airport_nameMilitary
    {

        M,

        N,
    }

}
