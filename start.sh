#!/usr/bin/env bash
# Starts the SQL Server stand-in on 127.0.0.1:1433 with db/ and the seed from stubs/seed, then the
# service for customer CUST1 through the service host; Ctrl-C stops the service (OnStop) and the
# stand-in. Packets go on the queue with build/QueueSend.exe (see README).
cd "$(dirname "$0")"
export MONO_IOMAP=all FILEQUEUE_DIR="$PWD/build/queues"
mono build/SqlServer.exe 1433 build/data main=db/main.sql main=stubs/seed/main.sql \
    cust1=db/customer.sql cust1=stubs/seed/cust1.sql cust2=db/customer.sql cust2=stubs/seed/cust2.sql \
    ora=db/customer.sql &
trap "kill $!" EXIT
until (echo > /dev/tcp/127.0.0.1/1433) 2> /dev/null; do sleep 0.2; done
mono build/ServiceHost.exe CUST1 build/VelvaTor.exe
