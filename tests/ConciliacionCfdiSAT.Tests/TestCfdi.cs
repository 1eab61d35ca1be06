/*
 * Builds CFDI 4.0 invoice and Retenciones 2.0 withholding XML as strings for the tests, filling
 * RFCs, UUID, date and amounts into fixed templates. Each document carries its UUID in a
 * TimbreFiscalDigital complement, and every amount goes through one formatter.
 */
using System.Globalization;

namespace ConciliacionCfdiSAT.Tests;

/// <summary>Builds small CFDI 4.0 and Retenciones 2.0 documents for the tests.</summary>
public static class TestCfdi
{
    /// <summary>
    /// The invoice has one concept whose ValorUnitario, Importe and tax bases all equal the
    /// subtotal, with 16% IVA transferred and 10% ISR withheld at both concept and document level.
    /// </summary>
    public static string Cfdi(string uuid, string rfcEmisor, string rfcReceptor, DateTime fecha, decimal subtotal,
        string claveProdServ = "84111506", string tipo = "I")
    {
        // Taxes are rounded to cents first, so the total is built from the same amounts printed in
        // the XML.
        var iva = Math.Round(subtotal * 0.16m, 2);
        var isr = Math.Round(subtotal * 0.10m, 2);
        // For example, a subtotal of 1000 gives IVA 160.00, ISR 100.00 and a total of 1060.00.
        var total = subtotal + iva - isr;
        // The same fecha fills both the Fecha and FechaTimbrado attributes.
        return $"""
<?xml version="1.0" encoding="utf-8"?>
<cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="4.0" Serie="A" Folio="1" Fecha="{fecha:yyyy-MM-ddTHH:mm:ss}" SubTotal="{N(subtotal)}" Moneda="MXN" Total="{N(total)}" TipoDeComprobante="{tipo}" Exportacion="01" MetodoPago="PUE" FormaPago="03" LugarExpedicion="06000">
  <cfdi:Emisor Rfc="{rfcEmisor}" Nombre="EMISOR {rfcEmisor}" RegimenFiscal="601"/>
  <cfdi:Receptor Rfc="{rfcReceptor}" Nombre="RECEPTOR {rfcReceptor}" DomicilioFiscalReceptor="06000" RegimenFiscalReceptor="601" UsoCFDI="G03"/>
  <cfdi:Conceptos>
    <cfdi:Concepto ClaveProdServ="{claveProdServ}" Cantidad="1" ClaveUnidad="E48" Unidad="Servicio" Descripcion="Servicio profesional" ValorUnitario="{N(subtotal)}" Importe="{N(subtotal)}" ObjetoImp="02">
      <cfdi:Impuestos>
        <cfdi:Traslados><cfdi:Traslado Base="{N(subtotal)}" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="{N(iva)}"/></cfdi:Traslados>
        <cfdi:Retenciones><cfdi:Retencion Base="{N(subtotal)}" Impuesto="001" TipoFactor="Tasa" TasaOCuota="0.100000" Importe="{N(isr)}"/></cfdi:Retenciones>
      </cfdi:Impuestos>
    </cfdi:Concepto>
  </cfdi:Conceptos>
  <cfdi:Impuestos TotalImpuestosTrasladados="{N(iva)}" TotalImpuestosRetenidos="{N(isr)}">
    <cfdi:Retenciones><cfdi:Retencion Impuesto="001" Importe="{N(isr)}"/></cfdi:Retenciones>
    <cfdi:Traslados><cfdi:Traslado Base="{N(subtotal)}" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="{N(iva)}"/></cfdi:Traslados>
  </cfdi:Impuestos>
  <cfdi:Complemento>
    <tfd:TimbreFiscalDigital Version="1.1" UUID="{uuid}" FechaTimbrado="{fecha:yyyy-MM-ddTHH:mm:ss}" RfcProvCertif="SAT970701NN3" SelloCFD="x" NoCertificadoSAT="00001000000000000000" SelloSAT="x"/>
  </cfdi:Complemento>
</cfdi:Comprobante>
""";
    }

    /// <summary>
    /// Puts the month of fecha in both MesIni and MesFin and its year in Ejercicio. The whole
    /// operation amount counts as taxed, with an exempt amount of 0.00, and is also the base of the
    /// single withholding line.
    /// </summary>
    public static string Retencion(string uuid, string rfcEmisor, string rfcReceptor, DateTime fecha, decimal montoOperacion, decimal montoRetenido)
    {
        return $"""
<?xml version="1.0" encoding="utf-8"?>
<retenciones:Retenciones xmlns:retenciones="http://www.sat.gob.mx/esquemas/retencionpago/2" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="2.0" FolioInt="R1" FechaExp="{fecha:yyyy-MM-ddTHH:mm:ss}" LugarExpRetenc="06000" CveRetenc="16">
  <retenciones:Emisor RfcE="{rfcEmisor}" NomDenRazSocE="EMISOR {rfcEmisor}" RegimenFiscalE="601"/>
  <retenciones:Receptor NacionalidadR="Nacional"><retenciones:Nacional RfcR="{rfcReceptor}" NomDenRazSocR="RECEPTOR {rfcReceptor}" DomicilioFiscalR="06000"/></retenciones:Receptor>
  <retenciones:Periodo MesIni="{fecha.Month:00}" MesFin="{fecha.Month:00}" Ejercicio="{fecha.Year}"/>
  <retenciones:Totales MontoTotOperacion="{N(montoOperacion)}" MontoTotGrav="{N(montoOperacion)}" MontoTotExent="0.00" MontoTotRet="{N(montoRetenido)}">
    <retenciones:ImpRetenidos BaseRet="{N(montoOperacion)}" ImpuestoRet="01" MontoRet="{N(montoRetenido)}" TipoPagoRet="01"/>
  </retenciones:Totales>
  <retenciones:Complemento>
    <tfd:TimbreFiscalDigital Version="1.1" UUID="{uuid}" FechaTimbrado="{fecha:yyyy-MM-ddTHH:mm:ss}" RfcProvCertif="SAT970701NN3" SelloCFD="x" NoCertificadoSAT="00001000000000000000" SelloSAT="x"/>
  </retenciones:Complemento>
</retenciones:Retenciones>
""";
    }

    /// <summary>
    /// The invariant culture keeps a point as the decimal separator on any machine, so 1060m
    /// becomes "1060.00".
    /// </summary>
    private static string N(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
