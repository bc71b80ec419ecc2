using System;
using System.Xml.Serialization;

namespace lorriRo.XML
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public enum chart_code
    {

        APD,

        DP,

        DPO,

        IAP,

        MIN,

        STAR,

        ODP,

        HOT,

        LAH,

        DAU,
    }

}
