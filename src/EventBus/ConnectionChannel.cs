/*
 * Holds one broker connection built from the configured options and hands out channels on it. The
 * constructor connects at once through a retry policy, so creating the object blocks until the
 * broker answers or the retries run out. GetConnection reuses the connection while it is open, and
 * otherwise builds a new one and attaches the three event handlers, which call back into the retry
 * path.
 */
using System;
using System.Net.Sockets;
using Core.RabbitMQBus.Common;
using Microsoft.Extensions.Options;
using Polly;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;

namespace Core.RabbitMQBus.EventBus
{
    public class ConnectionChannel : IConnectionChannel
    {
        private readonly RabbitMQOptions _options;
        /// <summary>
        /// Replaced by GetConnection whenever it is missing or closed, but GetChannel reads it
        /// directly without that check.
        /// </summary>
        private IConnection _connection;
        public ConnectionChannel(IOptions<RabbitMQOptions> options)
        {
            _options = options.Value;
            TryConnection();
        }

        public string ExchangeName => _options.ExchangeName;

        /// <summary>
        /// Each call opens a new channel on the current connection; the caller owns it and this
        /// class keeps no reference to it.
        /// </summary>
        public IModel GetChannel()
        {
            return _connection.CreateModel();
        }

        public IConnection GetConnection()
        {
            if (_connection != null && _connection.IsOpen)
            {
                return _connection;
            }

            ConnectionFactory factory = new ConnectionFactory()
            {
                UserName = _options.UserName,
                Port = _options.Port,
                Password = _options.Password,
                VirtualHost = _options.VirtualHost,
                HostName = _options.HostName
            };
            _connection = factory.CreateConnection();
            _connection.ConnectionShutdown += Connection_ConnectionShutdown;
            _connection.CallbackException += Connection_CallbackException;
            _connection.ConnectionBlocked += Connection_ConnectionBlocked;
            return _connection;
        }

        public void TryConnection()
        {
            // Retries five times, one second apart, and only on socket and unreachable-broker
            // errors: six attempts in all, with about five seconds of waiting, after which the
            // last exception reaches the caller, including the constructor. Any other exception
            // type fails on the first attempt, and the retry callback does nothing.
            var retryPolicy = Policy.Handle<SocketException>().Or<BrokerUnreachableException>().WaitAndRetry(5, p =>
            {
                return TimeSpan.FromSeconds(1);
            }, (ex, time) =>
            {
            });
            retryPolicy.Execute(() =>
            {
                try
                {
                    GetConnection();
                }
                catch (Exception )
                {
                    throw;
                }
            });

        }
        /// <summary>
        /// Blocked, callback-exception and shutdown events all call TryConnection, which returns at
        /// once while the connection is still open. A shutdown that the program asked for, such as
        /// Dispose, is not reconnected.
        /// </summary>
        private void Connection_ConnectionBlocked(object sender, ConnectionBlockedEventArgs e)
        {
            TryConnection();
        }
        private void Connection_CallbackException(object sender, CallbackExceptionEventArgs e)
        {
            TryConnection();
        }

        private void Connection_ConnectionShutdown(object sender, ShutdownEventArgs e)
        {
            if (e.Initiator != ShutdownInitiator.Application)
                TryConnection();
        }

        public void Dispose()
        {
            if (_connection.IsOpen)
            {
                _connection.Close();
            }
        }
    }
}
