namespace LPRService
{
    using System;
    using System.ServiceProcess;
    using Database;
    using Interfaces;
    using Ralsavel.Internal.LibCommon;
    using Ralsavel.Internal.LibCommon.LprIndex;
    using NLog;

    enum Mode
    {
        Console,
        Service,
    }

}
