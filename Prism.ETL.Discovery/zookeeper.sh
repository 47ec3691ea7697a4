#!/usr/bin/env bash
# Starts Debian's ZooKeeper server on this machine (127.0.0.1:2181, files under /tmp/zookeeper-connectors) in the
# background, unless one already answers there, and returns once it answers "ruok".
set -eu
dir=/tmp/zookeeper-connectors
answers() { [ "$( (exec 3<>/dev/tcp/127.0.0.1/2181 && printf ruok >&3 && cat <&3) 2>/dev/null)" = imok ]; }
answers && exit 0
mkdir -p "$dir/data"
cat > "$dir/zoo.cfg" <<EOF
tickTime=2000
dataDir=$dir/data
clientPort=2181
clientPortAddress=127.0.0.1
admin.enableServer=false
4lw.commands.whitelist=ruok
EOF
nohup java -cp /usr/share/java/zookeeper.jar org.apache.zookeeper.server.quorum.QuorumPeerMain "$dir/zoo.cfg" \
  >"$dir/zookeeper.log" 2>&1 &
for i in $(seq 60); do answers && exit 0; sleep 0.5; done
echo "ZooKeeper did not start; see $dir/zookeeper.log" >&2
exit 1
