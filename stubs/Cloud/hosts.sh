#!/bin/sh
# For the cloud stand-in: maps the host names the program calls to this machine in /etc/hosts,
# and makes a certificate for them (signed by a CA of its own, which the system then trusts) in
# /usr/local/share/sytedor-cloud. Run once as root; running it again changes nothing.
set -e
names="installer.example dev.pubsub.example pubsub.example dev.api.pms.example api.pms.example"
grep -q "dev.pubsub.example" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts

dir=/usr/local/share/sytedor-cloud
[ -f "$dir/cert.pem" ] && exit 0
mkdir -p "$dir"
cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SyteDor cloud stand-in CA" \
    -keyout ca-key.pem -out ca.pem 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=dev.pubsub.example" -keyout key.pem -out cert.csr 2>/dev/null
printf "subjectAltName=%s\n" "$(echo $names | sed 's/\([^ ]*\)/DNS:\1/g; s/ /,/g')" > san.ext
openssl x509 -req -in cert.csr -CA ca.pem -CAkey ca-key.pem -CAcreateserial -days 3650 -extfile san.ext -out cert.pem 2>/dev/null
cp ca.pem /usr/local/share/ca-certificates/sytedor-cloud-ca.crt
update-ca-certificates >/dev/null
