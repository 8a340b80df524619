/*
 * Holds an RSA public key as an XML RSAKeyValue string, with modulus and exponent in Base64, the
 * form that the .NET RSA FromXmlString method loads.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sellelix.Core;

internal static class UpdateKey
{
    /// <summary>
    /// Carries only the public Modulus and Exponent elements, so a key loaded from it can verify
    /// signatures but cannot create them.
    /// </summary>
    public const string PublicXml = "<RSAKeyValue><Modulus>wcwN5j1jTWBPxkSbcH3XjsAhxBZpIWNA/tM+N7yrOGHxpzpQSmdfrmFvnjiJq5AV0ail+QrwLJYn6YqrIvCzKpOraW3zd8R25v39O0soGQd6FfAGR1GIjp56OO2XS3YX8gUBSxk/Do/56zTG7xFWGoZob/xSHhEsBoe9mY7UkvCfaZ5+ap5cZdoHBUecuTEl0SasWIPWrnEUmk87KUvua70M9lR8qkJ3lLvcFZRm4S4kj91scqdt5u144iv7hJSy3YK1n63X8dcV7NNoQ2FFezc/qnPcyU2CEWysi72sMJ8rX0LSMT9SKku7ldhDfoRfF7+Aju7edcIvqQ+Ayivj8804cKJQZy8DjnA2BttOIc0/706At4tJDICDLjnxRhapOAqm2MY8Yd3OGD6nkNn6WnbtYIYIfu5mbNAM4mkC/QF9aV7ilY9vrx0ZKV/LmC/Qmr/Ml8v43KhhiyI2Vsv0otbkyp2RFfVM3magegBbdctiifynlguqFFWC7hxuYlY1</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
