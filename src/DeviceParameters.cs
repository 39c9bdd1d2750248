/*
 * Device parameters that can describe themselves as text.
 */
using System;

namespace Till.Browser.Connector
{
    public interface DeviceParameters
    {
        String getParameterDescription();
    }
}
